/*
 * Produces a PowerShell script that creates a per-user InprocServer32 key under a fixed CLSID,
 * sets its default value to an empty string, and then kills and relaunches Explorer. The command
 * takes no arguments, so sanitizing always succeeds, and only the optional __PHASE lines change
 * between calls.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class Win11HideMoreOptionsCommand : ICommand
{
    public string Name => "win11_hide_moreoptions";

    // 이 명령은 인자가 필요 없음 → 고정 빈 맵
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string error)
    {
        error = null;
        return true; // 입력 없음
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
    {
        // When markers are off, each placeholder becomes a blank line. The key path is inserted as
        // a nested plain verbatim literal, so its GUID braces are not read as interpolation holes.
        string PHASE(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;

        // 의도한 PowerShell 스크립트(원문 그대로, PHASE 래핑만 반영)
        return $@"
{PHASE("prepare")}
$ErrorActionPreference = 'Stop'
if (-not (Test-Path '{@"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"}')) {{
  New-Item -Path '{@"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"}' -Force -ErrorAction SilentlyContinue | Out-Null
}}
New-ItemProperty -Path '{@"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"}' -Name '(default)' -Value '' -Force | Out-Null

{PHASE("restart-explorer")}
Get-Process explorer -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
Start-Process explorer.exe

{PHASE("done")}
";
    }
}
