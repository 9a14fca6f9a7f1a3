/*
 * Builds the PowerShell script that removes and reinstalls the Discord desktop client for the
 * current user, after checking and defaulting its four arguments. Callers run SanitizeArgs first:
 * it fills missing keys into the same dictionary and rejects bad values. BuildScript then reads
 * those keys without checks and splices them into one interpolated script. The script stops the
 * client, clears its startup entries, folders and uninstall keys, downloads the setup into
 * Downloads through a temporary .part file, installs it, waits for the executable and starts it.
 * Progress reaches the caller as output lines: phase markers when enabled, and percent lines
 * during the download.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Vallaza.Agent.Service.Commands;

public sealed class DiscordReinstallCommand : ICommand
{
    public string Name => "discord_reinstall";

    /// <summary>
    /// A new case-insensitive dictionary is built on every read, so SanitizeArgs can copy its
    /// defaults into callers' dictionaries without sharing state. min_size defaults to 10 × 1024 ×
    /// 1024 = 10485760 bytes, and a download smaller than that counts as failed.
    /// </summary>
    public IReadOnlyDictionary<string, string> AllowedArgs => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["file"] = "DiscordSetup.exe",
        ["retries"] = "3",
        ["retry_delay_ms"] = "1500",
        ["min_size"] = (10 * 1024 * 1024).ToString()
    };

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error)
    {
        error = null;
        // Missing keys are written into the caller's dictionary, so BuildScript can index all four
        // keys without checks. Supplied values are kept as given and are only type-checked or
        // checked for blank; the file must be a bare name, so the setup stays in Downloads.
        foreach (var kv in AllowedArgs)
            if (!args.ContainsKey(kv.Key)) args[kv.Key] = kv.Value;

        // Checks run in this order and the first failure returns false with its message, so
        // retries "abc" reports only the retries error. TryParse also accepts zero and negatives:
        // with retries 0 the script's inner retry loop never runs and no download is tried.
        if (!int.TryParse(args["retries"], out _)) { error = "retries must be int"; return false; }
        if (!int.TryParse(args["retry_delay_ms"], out _)) { error = "retry_delay_ms must be int"; return false; }
        if (!long.TryParse(args["min_size"], out _)) { error = "min_size must be long"; return false; }
        if (string.IsNullOrWhiteSpace(args["file"])) { error = "file required"; return false; }
        // A backslash, slash or colon anywhere rejects the name, as does "." or ".." once trimmed.
        // For example, "setup.exe" passes while "..\setup.exe" and "C:setup.exe" fail. Other
        // characters are left to BuildScript's quote doubling.
        if (args["file"].IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || args["file"].Trim() is "." or "..") { error = "file must be a file name"; return false; }
        return true;
    }

    /// <summary>
    /// Expects args that have already passed SanitizeArgs. A missing key throws
    /// KeyNotFoundException on indexing, and an unparsable number throws in Parse. Nothing is
    /// checked here, so calling this on raw input turns those failures from a returned error into
    /// an exception.
    /// </summary>
    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
    {
        // This helper adds no newline. Each call sits on its own line in the template, so with
        // markers off it leaves an empty line. Markers have no space after the colon, as in
        // __PHASE:name.
        string PHASE(string name) => withPhaseMarkers ? $"Write-Output \"__PHASE:{name}\"" : "";

        // Single quotes, typographic ones too, are doubled because the name sits inside a
        // single-quoted PowerShell literal: a'b.exe becomes 'a''b.exe'.
        var fileName = Regex.Replace(args["file"] ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");
        // These parses cannot fail after a successful SanitizeArgs. The values are inserted into
        // the script as bare numbers, not quoted strings, which is why they must be checked as
        // numbers first.
        var retries = int.Parse(args["retries"]);
        // retryDelay is written straight into the sleep after each failed attempt, including the
        // last one. With the defaults, two URLs times three retries gives up to six attempts, each
        // failure followed by a 1500 ms pause.
        var retryDelay = int.Parse(args["retry_delay_ms"]);
        // minSize sets both the download's success threshold and the install precondition. With
        // 10485760, a 9 MB file in Downloads is treated as absent and setup is skipped with a
        // warning.
        var minSize = long.Parse(args["min_size"]);

        // 공식 우선 + 폴백
        var primary = "https://discord.com/api/download?platform=win&format=exe";
        var fallback = "https://discord.com/api/download?platform=win";
        // Becomes a PowerShell array literal. Try-Download walks it in order, giving each URL the
        // full retry count, and moves to the next URL only while no attempt has succeeded. Within
        // one attempt it tries BITS, then Invoke-WebRequest, then curl.exe, each only if the .part
        // file is still below MinBytes. The file is moved to Downloads only once it reaches that
        // size. BITS is polled every 200 ms and emits floor(transferred × 100 / total): 4400000 of
        // 10485760 bytes gives 41%, printed only when the value changes.
        var urlArray = $"@('{primary}','{fallback}')";

        // === PowerShell 본문(.NET/Write-Output 진행률 + curl 폴백 + 시작항목/경로 정리) ===
        var ps = $@"
# ===== UTF-8 =====
try {{ [Console]::OutputEncoding=[System.Text.Encoding]::UTF8 }} catch {{ }}
$ErrorActionPreference = 'Continue'

function LogInfo($m) {{ Write-Output $m }}
function LogWarn($m) {{ Write-Warning $m }}
function LogErr ($m) {{ Write-Error $m }}

function Kill-IfExists([string]$name) {{
  try {{ Get-Process -Name $name -ErrorAction SilentlyContinue | % {{ try {{ $_.Kill() }} catch {{ }} }} }} catch {{ }}
}}
function Remove-ItemForce($p) {{
  try {{ if (Test-Path $p) {{ Remove-Item $p -Recurse -Force -ErrorAction SilentlyContinue }} }} catch {{ }}
}}
function Ensure-Tls12Plus {{
  try {{ [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12 -bor 3072 }} catch {{ }}
}}
function Test-FileMinSize([string]$p, [long]$min) {{
  try {{
    if (!(Test-Path $p)) {{ return $false }}
    $fi = Get-Item $p -ErrorAction SilentlyContinue
    if ($null -eq $fi) {{ return $false }}
    return [long]$fi.Length -ge $min
  }} catch {{ return $false }}
}}

# 진행률 라인(예: 42%) -> 스트리밍 파서가 잡아감
function Emit-Percent([int]$p) {{ if ($p -lt 0) {{ $p = 0 }} elseif ($p -gt 100) {{ $p = 100 }}; Write-Output ('' + $p + '%') }}

function Try-Download([string[]]$Urls, [string]$Dest, [int]$Retries, [int]$DelayMs, [long]$MinBytes) {{
  Ensure-Tls12Plus

  # 임시 폴더(.part)는 다운로드 전용 → 완료 시에만 Dest로 이동
  $TmpRoot = Join-Path $env:LOCALAPPDATA 'VallazaAgentTmp\\dl'
  try {{ New-Item -ItemType Directory -Path $TmpRoot -Force | Out-Null }} catch {{ }}
  $TmpPath = Join-Path $TmpRoot ((Split-Path $Dest -Leaf) + '.part')

  # 혹시 남아있던 잔여물 제거
  if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
  if (Test-Path $Dest)    {{ Remove-Item $Dest    -Force -ErrorAction SilentlyContinue }}

  $ua = 'Mozilla/5.0 (Windows NT 10.0; Win64; x64) VallazaAgent/1.0'
  $ok = $false

  for ($i=0; $i -lt $Urls.Count -and -not $ok; $i++) {{
    $u = $Urls[$i]
    for ($r=1; $r -le $Retries -and -not $ok; $r++) {{
      LogInfo ('다운로드: ' + $u + ' -> ' + $Dest + ' (시도 ' + $r + '/' + $Retries + ')')

      # 1) BITS(비동기)로 진행률 출력
      try {{
        if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
        $job = Start-BitsTransfer -Source $u -Destination $TmpPath -Asynchronous -DisplayName 'DiscordSetup' -ErrorAction Stop
        $last = -1
        while ($true) {{
          $j = Get-BitsTransfer -JobId $job.JobId -ErrorAction SilentlyContinue
          if ($null -eq $j) {{ break }}
          if ($j.BytesTotal -gt 0) {{
            $pct = [int]([math]::Floor(($j.BytesTransferred * 100.0)/$j.BytesTotal))
            if ($pct -ne $last) {{ Emit-Percent $pct; $last = $pct }}
          }}
          if ($j.JobState -in @('Transferred','Error','TransientError','Cancelled')) {{ break }}
          Start-Sleep -Milliseconds 200
        }}
        if ($j -and $j.JobState -eq 'Transferred') {{ Complete-BitsTransfer -BitsJob $j -ErrorAction SilentlyContinue }}
        elseif ($j) {{ Remove-BitsTransfer -BitsJob $j -ErrorAction SilentlyContinue }}
      }} catch {{ }}

      if (!(Test-FileMinSize $TmpPath $MinBytes)) {{
        # 2) Invoke-WebRequest (진행률 없음)
        try {{
          if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
          Invoke-WebRequest -Uri $u -OutFile $TmpPath -UseBasicParsing -Headers @{{'User-Agent'=$ua}} -MaximumRedirection 10 -TimeoutSec 300
        }} catch {{ }}
      }}

      if (!(Test-FileMinSize $TmpPath $MinBytes)) {{
        # 3) curl.exe -L (진행률 미포함)
        try {{
          if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
          $psi = New-Object System.Diagnostics.ProcessStartInfo
          $psi.FileName='curl.exe'
          $psi.Arguments='-L --fail --connect-timeout 20 --max-time 900 -A ""' + $ua + '"" -o ""' + $TmpPath + '"" ""' + $u + '""'
          $psi.CreateNoWindow=$true; $psi.UseShellExecute=$false
          $p=[System.Diagnostics.Process]::Start($psi); $p.WaitForExit(1200000) | Out-Null
        }} catch {{ }}
      }}

      if (Test-FileMinSize $TmpPath $MinBytes) {{
        try {{
          Emit-Percent 100
          Move-Item -Path $TmpPath -Destination $Dest -Force
          $ok = $true
        }} catch {{ }}
      }} else {{
        if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
      }}

      if (-not $ok) {{ Start-Sleep -Milliseconds {retryDelay} }}
    }}
  }}

  # 임시 잔여물 정리
  try {{
    if (Test-Path $TmpPath) {{ Remove-Item $TmpPath -Force -ErrorAction SilentlyContinue }}
    # 빈 폴더면 제거 시도
    if (Test-Path $TmpRoot) {{
      if ((Get-ChildItem $TmpRoot -Force | Measure-Object).Count -eq 0) {{ Remove-Item $TmpRoot -Force -ErrorAction SilentlyContinue }}
    }}
  }} catch {{ }}

  return $ok
}}

# ===== 경로 =====
$LocalApp = $env:LOCALAPPDATA
$RoamApp  = $env:APPDATA
$ProgData = $env:ProgramData
$Downloads = Join-Path $env:USERPROFILE 'Downloads'
$SetupName = '{fileName}'
$SetupPath = Join-Path $Downloads $SetupName

{PHASE("시작 안내")}
Write-Output '다운로드가 진행중... 보통 1~3분 소요됩니다. 네트워크 속도에 따라 더 걸릴 수 있습니다.'

{PHASE("프로세스 종료")}
Kill-IfExists 'Discord'
Kill-IfExists 'Update'

{PHASE("시작항목/작업 정리")}
try {{
  Get-ScheduledTask -ErrorAction SilentlyContinue | ? {{ $_.TaskName -like '*Discord*' -or $_.TaskPath -like '*Discord*' }} |
    % {{ try {{ Unregister-ScheduledTask -TaskName $_.TaskName -TaskPath $_.TaskPath -Confirm:$false }} catch {{ }} }}
}} catch {{ }}
try {{
  foreach($rk in @('HKCU:\Software\Microsoft\Windows\CurrentVersion\Run','HKLM:\Software\Microsoft\Windows\CurrentVersion\Run')) {{
    try {{
      $k = Get-Item $rk -ErrorAction SilentlyContinue
      if ($k) {{
        $k.GetValueNames() | ? {{ $_ -like '*Discord*' }} | % {{ try {{ Remove-ItemProperty -Path $rk -Name $_ -Force -ErrorAction SilentlyContinue }} catch {{ }} }}
      }}
    }} catch {{ }}
  }}
  foreach($sp in @([Environment]::GetFolderPath('Startup'),[Environment]::GetFolderPath('CommonStartup'))) {{
    if ($sp -and (Test-Path $sp)) {{
      Get-ChildItem $sp -Filter '*discord*' -ErrorAction SilentlyContinue | % {{ Remove-Item $_.FullName -Force -ErrorAction SilentlyContinue }}
    }}
  }}
}} catch {{ }}

{PHASE("파일/레지 정리")}
Remove-ItemForce (Join-Path $LocalApp 'Discord')
Remove-ItemForce (Join-Path $RoamApp  'discord')
Remove-ItemForce (Join-Path $RoamApp  'Discord')
Remove-ItemForce (Join-Path $LocalApp 'SquirrelTemp')
Remove-ItemForce (Join-Path $ProgData 'Microsoft\Windows\Start Menu\Programs\Discord.lnk')
Remove-ItemForce (Join-Path $env:PUBLIC 'Desktop\Discord.lnk')
Remove-ItemForce (Join-Path $env:USERPROFILE 'Desktop\Discord.lnk')
try {{
  foreach($uk in @('HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall','HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall')) {{
    Get-ChildItem $uk -ErrorAction SilentlyContinue | % {{
      try {{
        $dn = (Get-ItemProperty -Path $_.PsPath -ErrorAction SilentlyContinue).DisplayName
        if ($dn -and $dn -like '*Discord*') {{ Remove-Item $_.PsPath -Recurse -Force -ErrorAction SilentlyContinue }}
      }} catch {{ }}
    }}
  }}
}} catch {{ }}

{PHASE("다운로드 정리")}
try {{
  if (Test-Path $Downloads) {{
    Get-ChildItem $Downloads -Filter 'DiscordSetup*' -File -ErrorAction SilentlyContinue | % {{ Remove-Item $_.FullName -Force -ErrorAction SilentlyContinue }}
  }}
}} catch {{ }}

{PHASE("설치파일 다운로드")}
$urls = {urlArray}
Try-Download -Urls $urls -Dest $SetupPath -Retries {retries} -DelayMs {retryDelay} -MinBytes {minSize} | ForEach-Object {{ if ($_ -is [bool]) {{ $ok = $_ }} else {{ $_ }} }}
if (-not $ok) {{
  LogErr '다운로드 실패: 설치파일을 구할 수 없습니다.'
}} else {{
  LogInfo ('다운로드 성공: ' + $SetupPath)
}}

{PHASE("설치")}
$updatePath = Join-Path $LocalApp 'Discord\Update.exe'
$installed = $false
if (Test-FileMinSize $SetupPath {minSize}) {{
  try {{
    LogInfo '설치 실행: --silent'
    $p = Start-Process -FilePath $SetupPath -ArgumentList '--silent' -PassThru
    $p.WaitForExit() | Out-Null
    Start-Sleep -Seconds 2
    $installed = Test-Path $updatePath
    if (-not $installed) {{
      LogWarn '무소음 설치 감지 실패 → 일반 설치로 재시도'
      $p2 = Start-Process -FilePath $SetupPath -PassThru
      $p2.WaitForExit() | Out-Null
      Start-Sleep -Seconds 3
      $installed = Test-Path $updatePath
    }}
  }} catch {{
    LogErr ('설치 단계 오류: ' + $_)
  }}
}} else {{
  LogWarn '설치파일 없음(다운로드 실패?)'
}}

{PHASE("검증/초기구동 대기")}
# app-* 폴더는 첫 실행 때 생성될 수 있음 → Update.exe로 프로세스 시작 후 폴링
$exePath = $null
if ($installed -and (Test-Path $updatePath)) {{
  try {{
    LogInfo '초기 실행 트리거: Update.exe --processStart Discord.exe'
    Start-Process -FilePath $updatePath -ArgumentList '--processStart Discord.exe' | Out-Null
  }} catch {{ LogWarn ('초기 실행 트리거 경고: ' + $_) }}
}}

# 최대 40초 동안 app-*\Discord.exe 나타나는지 확인
$deadline = (Get-Date).AddSeconds(40)
while (-not $exePath -and (Get-Date) -lt $deadline) {{
  try {{
    $root = Join-Path $LocalApp 'Discord'
    if (Test-Path $root) {{
      $cands = Get-ChildItem $root -Directory -Filter 'app-*' -ErrorAction SilentlyContinue | Sort-Object Name -Descending
      foreach($d in $cands) {{
        $tmp = Join-Path $d.FullName 'Discord.exe'
        if (Test-Path $tmp) {{ $exePath = $tmp; break }}
      }}
    }}
  }} catch {{ }}
  if (-not $exePath) {{ Start-Sleep -Milliseconds 800 }}
}}

if ($exePath) {{
  LogInfo ('설치 완료: ' + $exePath)
}} else {{
  LogWarn '설치 확인 불가(Discord.exe 미발견)'
}}

{PHASE("실행")}
try {{
  if ($exePath) {{
    LogInfo ('실행: ' + $exePath)
    Start-Process -FilePath $exePath | Out-Null
  }} elseif (Test-Path $updatePath) {{
    LogInfo '실행: Update.exe --processStart Discord.exe'
    Start-Process -FilePath $updatePath -ArgumentList '--processStart Discord.exe' | Out-Null
  }} else {{
    LogWarn '실행 생략: 실행 파일을 찾지 못했습니다.'
  }}
}} catch {{
  LogWarn ('실행 단계 경고: ' + $_)
}}

# 임시 다운로드 폴더 최종 정리(안전)
try {{
  $TmpRoot = Join-Path $env:LOCALAPPDATA 'VallazaAgentTmp\\dl'
  if (Test-Path $TmpRoot) {{
    Get-ChildItem $TmpRoot -Force -ErrorAction SilentlyContinue | % {{ try {{ Remove-Item $_.FullName -Recurse -Force -ErrorAction SilentlyContinue }} catch {{ }} }}
    try {{ Remove-Item $TmpRoot -Force -ErrorAction SilentlyContinue }} catch {{ }}
  }}
}} catch {{ }}

exit 0
";
        // The script sets ErrorActionPreference to Continue and wraps most steps in try/catch, so
        // a failing step is logged or ignored and the next phase still runs. It ends with exit 0,
        // which leaves success to be read from the output. Try-Download's percent lines and its
        // final boolean share one output stream, so the caller pipes it and keeps only the bool in
        // $ok. Setup runs with --silent, then again without it if Update.exe did not appear. The
        // launch step polls up to 40 seconds, every 800 ms, for Discord.exe in the highest-sorting
        // app-* folder.
        return ps;
    }
}
