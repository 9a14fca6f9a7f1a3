/*
 * Builds a PowerShell script that runs DISM StartComponentCleanup through cmd.exe. Output streams
 * line by line to the caller and to a log in a new timestamped temp folder. SanitizeArgs rewrites
 * resetbase and norestart to literal true/false and rejects other text. BuildScript reads them
 * back and maps them to the /NoRestart and /ResetBase switches. The script ends with a summary and
 * a final __EC line carrying the exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Vallaza.Agent.Service.Commands
{
    /// <summary>
    /// DISM StartComponentCleanup 실행 (옵션: /ResetBase)
    /// 인자:
    ///  - resetbase: "true"|"false" (기본 false)
    ///  - norestart: "true"|"false" (기본 true)
    /// </summary>
    public sealed class CleanupComponentsCommand : ICommand
    {
        public string Name => "cleanup_components";

        public string Description => "DISM StartComponentCleanup (옵션: /ResetBase)";

        /// <summary>
        /// Lookups in AllowedArgs ignore case. The values are descriptions only.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["resetbase"] = "true | false (기본: false)",
            ["norestart"] = "true | false (기본: true)"
        });

        public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

        public bool SanitizeArgs(Dictionary<string, string> args, out string error)
        {
            // The normalised value is written back into the caller's dictionary, so a missing or
            // blank key becomes the default and "TRUE" becomes "true". It returns false only for
            // non-blank text that bool.TryParse rejects, such as "yes".
            bool ParseBool(string key, bool def)
            {
                if (!args.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s))
                { args[key] = def ? "true" : "false"; return true; }
                if (bool.TryParse(s, out var b)) { args[key] = b ? "true" : "false"; return true; }
                return false;
            }

            error = null;
            // resetbase is checked first. If it fails, norestart is left exactly as supplied.
            if (!ParseBool("resetbase", false)) { error = "resetbase 값은 true/false 여야 합니다."; return false; }
            if (!ParseBool("norestart", true)) { error = "norestart 값은 true/false 여야 합니다."; return false; }
            return true;
        }

        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
        {
            // The parsing is repeated so the result holds even for unsanitised args. Reset is on
            // only for text that parses as true.
            bool reset = args.TryGetValue("resetbase", out var rv) && bool.TryParse(rv, out var r) && r;
            // norestart stays on unless the value parses as false. Missing or unparsable text
            // keeps it on.
            bool norestart = !args.TryGetValue("norestart", out var nr) || !bool.TryParse(nr, out var nrv) || nrv;

            // For example, with resetbase=true and defaults otherwise, this gives "/online
            // /cleanup-image /startcomponentcleanup /NoRestart /ResetBase".
            string opts = "/online /cleanup-image /startcomponentcleanup"
                + (norestart ? " /NoRestart" : "")
                + (reset ? " /ResetBase" : "");

            // Braces are doubled because this is an interpolated string. cmd runs with /v:ON so
            // !ERRORLEVEL! is read after dism finishes, and the echoed __EC value is preferred
            // over cmd's own exit code. Stderr is read asynchronously while stdout is read line by
            // line, and stderr lines are shown only after exit. Consecutive duplicate lines are
            // suppressed. The returned integer is separated from text output by the ForEach-Object
            // at the call site.
            return $@"
# ===== CleanupComponents =====
$ErrorActionPreference = 'Continue'
$ProgressPreference    = 'SilentlyContinue'
$InformationPreference = 'Continue'
$VerbosePreference     = 'Continue'
try {{ [Console]::OutputEncoding = [System.Text.Encoding]::UTF8 }} catch {{ }}

function _Phase([string]$name) {{
    {(withPhaseMarkers ? "Write-Output \"__PHASE:$name\"" : "")}
}}

# 줄단위 스트리밍 실행(진행률 % 포함) — WinRepairBasic과 동일 + 중복 억제
function Invoke-CmdLogged([string]$title, [string]$cmdLine, [string]$logPath, [string]$hint) {{
    _Phase(""BEGIN_"" + $title)

    $parent = Split-Path -Parent $logPath
    if ($parent -and !(Test-Path $parent)) {{ New-Item -ItemType Directory -Path $parent -Force | Out-Null }}

    Write-Output (""=== "" + $title + "" ==="")
    if ($hint) {{ Write-Output ($hint) }}

    $fullCmd = ""/d /v:ON /c chcp 65001 > nul & "" + $cmdLine + "" & echo __EC:!ERRORLEVEL!""

    $psi = New-Object System.Diagnostics.ProcessStartInfo
    $psi.FileName = 'cmd.exe'
    $psi.Arguments = $fullCmd
    $psi.UseShellExecute = $false
    $psi.RedirectStandardOutput = $true
    $psi.RedirectStandardError  = $true
    $psi.CreateNoWindow = $true

    $enc = New-Object System.Text.UTF8Encoding($false)
    try {{ $psi.StandardOutputEncoding = $enc }} catch {{}}
    try {{ $psi.StandardErrorEncoding  = $enc }} catch {{}}

    $p = New-Object System.Diagnostics.Process
    $p.StartInfo = $psi

    $logWriter = [System.IO.StreamWriter]::new($logPath, $true, $enc)
    $script:lastEc = $null
    $script:lastEchoed = $null   # 표준출력/에러 중복 라인 억제

    $outHandler = {{
        param($line)
        if ([string]::IsNullOrEmpty($line)) {{ return }}
        if ($line -ne $script:lastEchoed) {{ Write-Output $line; $script:lastEchoed = $line }}
        try {{ $logWriter.WriteLine($line) }} catch {{}}
        if ($line -match '^__EC:(-?\d+)$') {{ $script:lastEc = [int]$Matches[1] }}
    }}

    $errHandler = {{
        param($line)
        if ([string]::IsNullOrEmpty($line)) {{ return }}
        if ($line -ne $script:lastEchoed) {{ Write-Output ('[ERR] ' + $line); $script:lastEchoed = $line }}
        try {{
            $logWriter.WriteLine('===== STDERR =====')
            $logWriter.WriteLine($line)
        }} catch {{}}
    }}

    try {{
        [void]$p.Start()
        $errText = $p.StandardError.ReadToEndAsync()
        while ($null -ne ($line = $p.StandardOutput.ReadLine())) {{ & $outHandler $line }}
        $p.WaitForExit()
        $errText.Result -split ""`r?`n"" | ForEach-Object {{ & $errHandler $_ }}

        $ec = if ($script:lastEc -ne $null) {{ $script:lastEc }} else {{ $p.ExitCode }}
        Write-Output (""[{{0}}] {{1}} ⇒ ExitCode={{2}} | Log={{3}}"" -f (Get-Date -Format 'HH:mm:ss'), $title, $ec, $logPath)
        Write-Output ""__EC:$ec""
        return $ec
    }}
    catch {{
        Write-Warning (""{{0}} 실행 중 예외: {{1}}"" -f $title, $_.Exception.Message)
        Write-Output ""__EC:-1""
        return -1
    }}
    finally {{
        try {{ $logWriter.Flush(); $logWriter.Dispose() }} catch {{}}
        _Phase(""END_"" + $title)
    }}
}}

# ===== 실행 =====
$temp = [IO.Path]::GetTempPath().TrimEnd([IO.Path]::DirectorySeparatorChar, [IO.Path]::AltDirectorySeparatorChar)
$ts   = Get-Date -Format 'yyyyMMdd_HHmmss'
$base = Join-Path -Path $temp -ChildPath (""CleanupComponents_{{0}}"" -f $ts)
New-Item -ItemType Directory -Path $base -Force | Out-Null

_Phase('DISM_STARTCOMPONENTCLEANUP')
$log = Join-Path $base 'dism_startcomponentcleanup.log'
$cmd = ""dism {opts}""
$hint = '컴포넌트 정리 실행 중... (진행률은 상단 바로만 반영됩니다)'

Invoke-CmdLogged -title '컴포넌트 정리 (DISM StartComponentCleanup)' -cmdLine $cmd -logPath $log -hint $hint | ForEach-Object {{ if ($_ -is [int]) {{ $ec = $_ }} else {{ $_ }} }}

# 요약
_Phase('SUMMARY')
Write-Output '=== CleanupComponents Summary ==='
Write-Output (' - ExitCode = ' + $ec)
Write-Output (' - Log      = ' + $log)
Write-Output (' - Folder   = ' + $base)

Write-Output ('__EC:{{0}}' -f $ec)
";
        }
    }
}
