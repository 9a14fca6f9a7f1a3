/*
 * Builds a PowerShell script, taking no arguments, that deletes the Windows.old folder on the
 * system drive. The script first requires an elevated Administrators token. It then takes
 * ownership of the folder and grants Administrators full control before deleting it recursively.
 */
using System.Text;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class CleanupWindowsOldCommand : ICommand
{
    public string Name => "cleanup_windowsold";
    private static readonly IReadOnlyDictionary<string,string> _allowedArgs =
        new ReadOnlyDictionary<string,string>(new Dictionary<string,string>());
    public IReadOnlyDictionary<string,string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string,string> args, out string? error) { error = null; return true; }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
    {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference='Stop'");
        // A run without admin rights prints __ERR:ADMIN_REQUIRED and exits with code 5 before any
        // file is touched.
        sb.AppendLine("if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) { Write-Output '__ERR:ADMIN_REQUIRED'; exit 5 }");
        sb.Append(Phase("권한 획득/삭제"));
        sb.AppendLine("$dir = \"$env:SystemDrive\\\\Windows.old\"");
        sb.AppendLine("if (Test-Path $dir) {");
        sb.AppendLine("  takeown /f \"$dir\" /r /d y | Out-Host");
        // /t applies the full-control grant to every existing file and subfolder. Errors from the
        // delete are silenced, so a partial removal still ends without an error.
        sb.AppendLine("  icacls \"$dir\" /grant '*S-1-5-32-544:(OI)(CI)F' /t /q | Out-Host  # Administrators");
        sb.AppendLine("  Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("} else { Write-Output \"Windows.old 없음\" }");
        return sb.ToString();
    }
}
