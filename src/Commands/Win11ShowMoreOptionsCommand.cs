/*
 * Produces a PowerShell script that deletes the per-user InprocServer32 key under the same CLSID
 * that Win11HideMoreOptionsCommand writes, and then kills and relaunches Explorer. The command
 * takes no arguments, so sanitizing always succeeds.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class Win11ShowMoreOptionsCommand : ICommand
{
    public string Name => "win11_show_moreoptions";

    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string error)
    {
        error = null;
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
    {
        string PHASE(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;

        // Remove-Item runs only when the key exists, and its own errors are silenced, so a machine
        // without the key still reaches the Explorer restart.
        return $@"
{PHASE("remove")}
$ErrorActionPreference = 'Stop'
if (Test-Path '{@"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"}') {{
  Remove-Item -Path '{@"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"}' -Recurse -Force -ErrorAction SilentlyContinue
}}

{PHASE("restart-explorer")}
Get-Process explorer -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
Start-Process explorer.exe

{PHASE("done")}
";
    }
}
