/*
 * Builds a PowerShell script, taking no arguments, that clears the Windows Update download cache
 * and the catroot2 folder. After an Administrators check it stops the wuauserv, bits and cryptSvc
 * services, deletes the contents of both folders, then starts the services again. Phase markers
 * separate the three steps when enabled.
 */
using System.Text;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class CleanupWuCacheCommand : ICommand
{
    public string Name => "cleanup_wu_cache";
    private static readonly IReadOnlyDictionary<string,string> _allowedArgs =
        new ReadOnlyDictionary<string,string>(new Dictionary<string,string>());
    public IReadOnlyDictionary<string,string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string,string> args, out string? error) { error = null; return true; }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
    {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference='Stop'");
        sb.AppendLine("if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) { Write-Output '__ERR:ADMIN_REQUIRED'; exit 5 }");
        sb.Append(Phase("서비스 중지(WU/BITS/CRYPT)"));
        // The services are stopped before the deletes so they are not using those folders.
        // Failures here and in the deletes are silenced, so a service that will not stop leaves
        // its locked files in place and the script carries on.
        sb.AppendLine("Stop-Service -Name wuauserv,bits,cryptSvc -Force -ErrorAction SilentlyContinue");
        sb.Append(Phase("캐시 삭제"));
        sb.AppendLine("Remove-Item -Path \"$env:SystemRoot\\\\SoftwareDistribution\\\\*\" -Recurse -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Remove-Item -Path \"$env:SystemRoot\\\\System32\\\\catroot2\\\\*\" -Recurse -Force -ErrorAction SilentlyContinue");
        sb.Append(Phase("서비스 시작"));
        sb.AppendLine("Start-Service -Name wuauserv,bits,cryptSvc -ErrorAction SilentlyContinue");
        return sb.ToString();
    }
}
