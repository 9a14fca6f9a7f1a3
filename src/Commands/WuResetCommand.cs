/*
 * Produces a PowerShell script that stops the wuauserv, bits and cryptSvc services, empties the
 * SoftwareDistribution and catroot2 folders, and then starts the services again. The command takes
 * no arguments.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Vallaza.Agent.Service.Commands;

public sealed class WuResetCommand : ICommand
{
    public string Name => "wu_reset";

    // 인자 없음(고정 빈 맵)
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string error)
    {
        error = null; // 입력 없음
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
    {
        // Each marker carries its own newline because it is added with Append rather than
        // AppendLine; with markers off, nothing is added.
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference='Stop'");
        // Without administrator rights, the script writes __ERR:ADMIN_REQUIRED and exits with code
        // 5 before any service is touched.
        sb.AppendLine("if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) { Write-Output '__ERR:ADMIN_REQUIRED'; exit 5 }");

        sb.Append(Phase("서비스 중지"));
        sb.AppendLine(@"Stop-Service -Name wuauserv,bits,cryptSvc -Force -ErrorAction SilentlyContinue");

        sb.Append(Phase("캐시 삭제"));
        // The trailing * removes only the folder contents and keeps the folders themselves, and
        // silenced errors let locked files be skipped without stopping the script.
        sb.AppendLine(@"Remove-Item -Path ""$env:SystemRoot\\SoftwareDistribution\\*"" -Recurse -Force -ErrorAction SilentlyContinue");
        sb.AppendLine(@"Remove-Item -Path ""$env:SystemRoot\\System32\\catroot2\\*"" -Recurse -Force -ErrorAction SilentlyContinue");

        sb.Append(Phase("서비스 시작"));
        sb.AppendLine(@"Start-Service -Name wuauserv,bits,cryptSvc -ErrorAction SilentlyContinue");

        return sb.ToString();
    }
}
