/*
 * Builds a fixed PowerShell script that checks it is running elevated, then turns on the SMB2
 * protocol in the SMB server configuration and enables one built-in firewall rule group.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Vallaza.Agent.Service.Commands;

public sealed class SmbFixCommand : ICommand {
    public string Name => "smb_fix";
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>()
        );

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    /// <summary>
    /// No arguments are defined, so any input passes.
    /// </summary>
    public bool SanitizeArgs(Dictionary<string, string> args, out string? error) {
        error = null;
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"\n" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference='Stop'");
        // The elevation check comes first, so a run without admin rights prints
        // __ERR:ADMIN_REQUIRED and exits with code 5 before any setting changes.
        sb.AppendLine("if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) { Write-Output '__ERR:ADMIN_REQUIRED'; exit 5 }");
        sb.Append(Phase("SMB2 활성"));
        // -Force skips the confirmation prompt that would otherwise stall an unattended run.
        sb.AppendLine("Set-SmbServerConfiguration -EnableSMB2Protocol $true -Force");
        sb.Append(Phase("방화벽 규칙 활성"));
        // The group is named by its resource id, which reads the same in every display language;
        // a failure here stops the script under Stop and fails the run.
        sb.AppendLine("Set-NetFirewallRule -Group \"@FirewallAPI.dll,-28502\" -Enabled True | Out-Null");
        return sb.ToString();
    }
}
