/*
 * Builds, as text, a PowerShell script that clears temporary and cache folders for the current
 * user, with its own limits, progress lines and a summary. SanitizeArgs first strips unknown keys
 * from the argument dictionary. BuildScript then reads the remaining keys through GetBool and
 * GetInt, which fall back to defaults. It writes a shared preamble of setting variables, a
 * per-user lock file, a developer-process stopper and a reboot-cleanup scheduler. It then appends
 * one of two bodies: basic mode sweeps TEMP, Windows Temp, Prefetch, ShaderCache and browser
 * GPUCache, and safe mode sweeps AppData cache folders, previewing by default. Both bodies update
 * the same script counters, queue failed paths for removal after reboot, print an optional
 * "__JSON:" summary and delete the lock file.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Vallaza.Agent.Service.Commands;

/// <summary>
/// Command named "cleanup_temp" that only produces script text; it never runs the script or touches
/// the file system itself.
/// </summary>
public sealed class CleanupTempCommand : ICommand
{
    /// <summary>
    /// Keys are matched case-insensitively, so "DryRun" and "dryrun" are the same key. The values
    /// only describe the expected format and are never checked. dryRun, kill and programData are
    /// read only in safe mode. olderThanHours filters only in basic mode; safe mode just copies it
    /// into the JSON summary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["safe"] = "true/false",                // 안전 모드
            ["dryRun"] = "true/false",              // (safe 모드) 삭제 전 미리보기
            ["kill"] = "true/false",                // (safe 모드) 웹엔진 프로세스 종료
            ["programData"] = "true/false",         // (safe 모드) ProgramData 로그 폴더도 정리
            ["olderThanHours"] = "int",             // 기본 2
            ["includeWinTemp"] = "true/false",      // 기본 true (기본 모드)
            ["limitMB"] = "int",                    // 1회 삭제 상한(MB). 0=무제한
            ["maxSeconds"] = "int",                 // 실행 최대 시간(초). 0=무제한
            ["json"] = "true/false",                // 요약 JSON 출력 (기본 true)
            ["killDev"] = "true/false",             // 개발 도구/런타임 프로세스 종료(기본 false)
            ["scheduleRebootCleanup"] = "true/false" // 실패 항목 재부팅 후 정리(기본 true)
        });
    public string Name => "cleanup_temp";
    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    /// <summary>
    /// Changes the caller's dictionary in place by removing every key not in the allowed table. It
    /// always returns true with a null error, because unreadable values are left for GetBool and
    /// GetInt to replace with defaults.
    /// </summary>
    public bool SanitizeArgs(Dictionary<string, string> args, out string? error)
    {
        error = null;
        // Copies the keys first, because removing from a Dictionary while enumerating its Keys
        // throws InvalidOperationException.
        var keys = new List<string>(args.Keys);
        foreach (var k in keys)
            if (!_allowedArgs.ContainsKey(k)) args.Remove(k);
        return true;
    }

    /// <summary>
    /// Each AppendLine adds one block of script text, and order matters: the preamble defines the
    /// variables and functions that the mode body calls later. Phase returns an empty string when
    /// markers are off. Some call sites also check withPhaseMarkers, but the inline calls inside
    /// the basic body simply leave a blank line.
    /// </summary>
    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
    {
        // safe: 안전 AppData 정리, 기본 모드: TEMP/WinTemp/Prefetch/ShaderCache/브라우저 GPUCache
        string Phase(string name)
        {
            if (!withPhaseMarkers) return string.Empty;
            return "Write-Output \"__PHASE: " + name + "\"";
        }

        // With safe left unset, the basic mode body is built.
        bool safe = GetBool(args, "safe", false);
        bool includeWinTemp = GetBool(args, "includeWinTemp", true);
        bool json = GetBool(args, "json", true);
        bool killDev = GetBool(args, "killDev", false);                 // 개발 도구 프로세스 종료, 기본 비활성
        bool schedRebootCleanup = GetBool(args, "scheduleRebootCleanup", true);
        // olderHours is not clamped. A negative value can never be greater than an item's age, so
        // the basic sweep treats every child as old enough.
        int olderHours = GetInt(args, "olderThanHours", 2);
        // Both limits are clamped to zero or more when written into the script, and Check-Quota
        // only tests a limit when it is above 0, so 0 or a negative value means unlimited. For
        // example, limitMB=500 becomes "$LimitBytes = 500 * 1MB", which is 524288000 bytes.
        int limitMB = GetInt(args, "limitMB", 0);
        int maxSeconds = GetInt(args, "maxSeconds", 0);

        var sb = new StringBuilder();
        // === 공통 초기화 ===
        sb.AppendLine("$ErrorActionPreference='SilentlyContinue'");
        sb.AppendLine("$PSNativeCommandUseErrorActionPreference=$true");
        sb.AppendLine("function Log([string]$m){ Write-Output $m }");
        // The session GUID is stored in the lock file and becomes part of every reboot-cleanup
        // name (registry value, list file, task, .ps1 and .cmd). Separate runs therefore never
        // overwrite each other's entries.
        sb.AppendLine("$SessionId=[guid]::NewGuid().ToString()");
        sb.AppendLine("$StartTime=Get-Date");
        // C# booleans are emitted as the PowerShell literals $true and $false. Stop-DevIfNeeded
        // and Schedule-Reboot-Cleanup read these variables later.
        sb.AppendLine("$KillDev = " + (killDev ? "$true" : "$false"));  // 개발 도구 프로세스 종료 여부
        sb.AppendLine("$ScheduleRebootCleanup = " + (schedRebootCleanup ? "$true" : "$false"));
        // The counters start at 0 here. Functions defined further down change them through the
        // $global: prefix rather than by plain assignment. $PendingPaths collects every path whose
        // removal failed, for reboot-time cleanup.
        sb.AppendLine($@"
$OlderHours = {olderHours}
$LimitBytes = {Math.Max(0, limitMB)} * 1MB
$MaxSeconds = {Math.Max(0, maxSeconds)}
$UseJson = {(json ? "$true" : "$false")}
$DeletedBytes = 0
$TouchedItems = 0
$FailCount = 0
$Warns = New-Object System.Collections.Generic.List[string]
$PendingPaths = New-Object System.Collections.Generic.List[string]
");
        // The lock file in TEMP is named per user, so a second run for the same user stops at the
        // return, before any cleanup or JSON output. A run that stops here never reaches the final
        // lock removal, so the first run's lock is left in place. The PowerShell.Exiting handler
        // also removes the lock when the engine exits.
        sb.AppendLine(@"
$LockFile = Join-Path $env:TEMP ('RC_CleanupTemp_' + $env:USERNAME + '.lock')
if (Test-Path $LockFile) { 
  Log('※ 다른 정리 작업이 실행 중입니다. 잠시 후 다시 시도하세요.')
  return
}
try { Set-Content -LiteralPath $LockFile -Value $SessionId -Force -Encoding ASCII } catch {}
Register-EngineEvent PowerShell.Exiting -Action {
  try { if (Test-Path $LockFile) { Remove-Item -LiteralPath $LockFile -Force -ErrorAction SilentlyContinue } } catch {}
} | Out-Null
");
        // Stop-DevIfNeeded force-ends processes by image name with taskkill, only when $KillDev is
        // set. Schedule-Reboot-Cleanup writes the sorted, de-duplicated paths to a list file in
        // ProgramData. It then tries four registrations in order and stops at the first success:
        // HKCU RunOnce, HKLM RunOnce (admins only), an ONLOGON scheduled task, and a self-deleting
        // Startup .cmd. Each payload deletes the listed paths and then the list file. Inside this
        // C# verbatim string, "" becomes one quote. The doubled braces survive PowerShell's -f
        // format, and a backtick before $ stops expansion until the payload runs.
        sb.AppendLine(@"
function Stop-DevIfNeeded {
  if (-not $KillDev) { return }
  $devProcs = @(
    'devenv','ServiceHub.Host','ServiceHub.RoslynCodeAnalysisService',
    'VBCSCompiler','MSBuild','dotnet','node','npm','yarn','pnpm'
  )
  foreach ($p in $devProcs) {
    try { taskkill /im ""$p.exe"" /f 2>$null | Out-Null } catch {}
  }
}

function Schedule-Reboot-Cleanup {
  param([string[]]$Paths)

  if (-not $ScheduleRebootCleanup -or $Paths.Count -le 0) { Log('RebootCleanup: 대상 없음/비활성'); return $false }

  # 목록 파일 만들기
  $taskId   = 'RC_RebootCleanup_' + $SessionId
  $listFile = Join-Path $env:ProgramData ($taskId + '.txt')

  try {
    $Paths | Sort-Object -Unique | Set-Content -LiteralPath $listFile -Encoding UTF8
    Log(('RebootCleanup: 목록 파일 생성 → {0}' -f $listFile))
  } catch {
    Log('RebootCleanup: 목록 파일 생성 실패 → ' + $_.Exception.Message)
    return $false
  }

  # 실행 페이로드 (경로 안전 인용)
  $cmdInline = @""
powershell -NoProfile -ExecutionPolicy Bypass -Command ""try {{
    `$p = Get-Content -LiteralPath '{0}'
    foreach (`$i in `$p) {{
        try {{ Remove-Item -LiteralPath `$i -Recurse -Force -ErrorAction SilentlyContinue }} catch {{}}
    }}
    Remove-Item '{0}' -Force -ErrorAction SilentlyContinue
}} catch {{}}""
""@ -f $listFile

  # 관리자 여부 캐시
  $isAdmin = $false
  try {
    $isAdmin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
  } catch {}

  # 1) HKCU\RunOnce
  try {
    New-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Force | Out-Null
    New-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Name $taskId -Value $cmdInline -PropertyType String -Force | Out-Null
    Log('RebootCleanup: RunOnce(HKCU) 등록 완료')
    return $true
  } catch {
    Log('RebootCleanup: RunOnce(HKCU) 실패 → ' + $_.Exception.Message)
  }

  # 2) HKLM\RunOnce (관리자일 때)
  try {
    if ($isAdmin) {
      New-Item -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Force | Out-Null
      New-ItemProperty -Path 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce' -Name $taskId -Value $cmdInline -PropertyType String -Force | Out-Null
      Log('RebootCleanup: RunOnce(HKLM) 등록 완료')
      return $true
    } else {
      Log('RebootCleanup: RunOnce(HKLM) 생략(관리자 아님)')
    }
  } catch {
    Log('RebootCleanup: RunOnce(HKLM) 실패 → ' + $_.Exception.Message)
  }

  # 3) 작업 스케줄러 (사용자 로그온 트리거)
  try {
    $ps1 = Join-Path $env:ProgramData ($taskId + '.ps1')
    Set-Content -LiteralPath $ps1 -Encoding UTF8 -Value (@'
try {{
    $p = Get-Content -LiteralPath '{0}'
    foreach ($i in $p) {{
        try {{ Remove-Item -LiteralPath $i -Recurse -Force -ErrorAction SilentlyContinue }} catch {{}}
    }}
    Remove-Item '{0}' -Force -ErrorAction SilentlyContinue
}} catch {{}}
'@ -f $listFile)

    $rl = $(if ($isAdmin) { 'HIGHEST' } else { 'LIMITED' })
    $tr = ('powershell -NoProfile -ExecutionPolicy Bypass -File ""{0}""' -f $ps1)

$out = schtasks /Create /TN $taskId /SC ONLOGON /RL $rl /TR ""$tr"" /F 2>&1

    if ($LASTEXITCODE -eq 0) {
      Log('RebootCleanup: 작업 스케줄러 등록 완료 (ONLOGON)')
      return $true
    } else {
      Log('RebootCleanup: 작업 스케줄러 실패 코드=' + $LASTEXITCODE + "" / "" + ($out | Out-String).Trim())
    }
  } catch {
    Log('RebootCleanup: 작업 스케줄러 예외 → ' + $_.Exception.Message)
  }

  # 4) 사용자 Startup 폴더 .cmd 드롭인 (최후 폴백)
  try {
    $startup = Join-Path $env:APPDATA 'Microsoft\Windows\Start Menu\Programs\Startup'
    if (Test-Path $startup) {
      $cmdPath = Join-Path $startup ($taskId + '.cmd')
      $cmdContent = @""
@echo off
powershell -NoProfile -ExecutionPolicy Bypass -Command ""try { `$p=Get-Content -LiteralPath '$listFile'; foreach(`$i in `$p){ try{ Remove-Item -LiteralPath `$i -Recurse -Force -ErrorAction SilentlyContinue }catch{} }; Remove-Item '$listFile' -Force -ErrorAction SilentlyContinue } catch {}""
del ""%~f0"" /f /q
""@
      Set-Content -LiteralPath $cmdPath -Encoding ASCII -Value $cmdContent
      Log('RebootCleanup: Startup 드롭인 등록 완료')
      return $true
    } else {
      Log('RebootCleanup: Startup 폴더 없음 → ' + $startup)
    }
  } catch {
    Log('RebootCleanup: Startup 드롭인 실패 → ' + $_.Exception.Message)
  }

  Log('RebootCleanup: 모든 등록 경로 실패')
  return $false
}

");

        // 모드 분기
        if (!safe)
        {
            // Besides the age filter in Remove-OldChildren, ShaderCache and every browser GPUCache
            // folder below are removed whole, with no age check. Stat-Dir results are only logged
            // and never limit what is deleted. Sizes are measured before removal and added only
            // after Remove-Item succeeds, so a failed removal adds no bytes and its path goes to
            // $PendingPaths. A removal stopped by a time or size limit is not counted as a
            // failure. Schedule-Reboot-Cleanup also writes Log lines to the pipeline, so the
            // caller keeps only its [bool] result as $scheduled and passes every other line
            // through.
            if (withPhaseMarkers) sb.AppendLine(Phase("임시파일 정리(기본 모드)"));
            // Remove-OldChildren removes only the direct children of a root, and only those at
            // least $OlderHours old by their UTC write time. A child whose time cannot be read
            // keeps the 999999 default age and is removed. Removals use -ErrorAction Stop because
            // the global SilentlyContinue would otherwise keep failures out of the catch. Failures
            // are sorted by message text, English or Korean, into locked, access, long path or
            // unknown. Progress is rounded per child: child 3 of 8 gives __PROG:38. Reaching the
            // time or size limit ends the sweep and is not counted as a failure. The free-space
            // delta is measured on the drive that holds TEMP.
            sb.AppendLine(@"
function Get-FreeSpaceMB([string]$root){
  try{
    $d = Get-PSDrive -Name (Split-Path -Qualifier $root).TrimEnd(':')
    if ($null -ne $d){ return [math]::Round($d.Free/1MB,2) }
  }catch{}
  return $null
}
function NowSeconds(){ return [int]((Get-Date) - $StartTime).TotalSeconds }
function Check-Quota {
  if ($MaxSeconds -gt 0 -and (NowSeconds) -ge $MaxSeconds) { throw '시간 제한 도달' }
  if ($LimitBytes  -gt 0 -and $DeletedBytes -ge $LimitBytes) { throw '용량 제한 도달' }
}
function Stat-Dir([string]$path){
  $all = @(Get-ChildItem -LiteralPath $path -Force -Recurse -ErrorAction SilentlyContinue)
  $files = $all | Where-Object { -not $_.PSIsContainer }
  $sz = ($files | Measure-Object -Sum Length).Sum
  [pscustomobject]@{ Count=$all.Count; FileCount=$files.Count; SizeBytes=$sz; SizeMB=[math]::Round(($sz/1MB),2) }
}
function Remove-OldChildren([string]$path){
  $errs = New-Object System.Collections.Generic.List[object]
  $failReasons = @{ Locked=0; Access=0; LongPath=0; Unknown=0 }
  $children = @(Get-ChildItem -LiteralPath $path -Force -ErrorAction SilentlyContinue)
  $total=($children | Measure-Object).Count
  $i=0

  Stop-DevIfNeeded  # ← 개발툴·런타임 종료(옵션)

  foreach($c in $children){
    $i++
    try {
      Check-Quota
      # 나이 필터
      try{
        $ageH = 999999
        $dt = $null
        try { $dt = $c.LastWriteTimeUtc } catch { $dt = $c.LastWriteTime }
        if ($dt){ $ageH = ((Get-Date).ToUniversalTime() - $dt).TotalHours }
        if ($ageH -lt $OlderHours){ continue }
      }catch{}

      # 읽기전용 해제
      try {
        if ($c.Attributes -band [IO.FileAttributes]::ReadOnly) { $c.Attributes='Normal' }
        if ($c.PSIsContainer){
          Get-ChildItem -LiteralPath $c.FullName -Force -Recurse -ErrorAction SilentlyContinue |
            ForEach-Object {
              try { if ($_.Attributes -band [IO.FileAttributes]::ReadOnly){ $_.Attributes='Normal' } } catch {}
            }
        }
      }catch{}

      $before=0
      try {
        if ($c.PSIsContainer){
          $before = ((Get-ChildItem -LiteralPath $c.FullName -Force -Recurse -File -ErrorAction SilentlyContinue | Measure-Object -Sum Length).Sum)
        } else { $before = $c.Length }
      } catch {}

      Remove-Item -LiteralPath $c.FullName -Recurse -Force -ErrorAction Stop
      $global:DeletedBytes += [int64]$before
      $global:TouchedItems++
    } catch {
      if ($_.Exception.Message -match '제한 도달') { Log('※ ' + $_.Exception.Message); break }
      $msg=$_.Exception.Message
      if ($msg -match 'being used|사용 중|in use|locked'){ $failReasons['Locked']++ }
      elseif ($msg -match 'denied|권한'){ $failReasons['Access']++ }
      elseif ($msg -match 'path.*too long|경로가 너무 깁'){ $failReasons['LongPath']++ }
      else { $failReasons['Unknown']++ }
      $errs.Add([pscustomobject]@{ Path=$c.FullName; Error=$msg })
      $global:PendingPaths.Add($c.FullName) | Out-Null   # ← 실패 경로 수집(재부팅 시 삭제)
    }
    if ($total -gt 0){
      $pct=[int]([math]::Min(100,[math]::Round(($i*100.0)/$total,0)))
      Write-Output ('__PROG:{0}:{1}' -f $pct, ('삭제 진행 '+$path))
    }
  }
  if ($errs.Count -gt 0){
    Log('- 삭제 실패 예시(최대 10):')
    $errs | Select-Object -First 10 | ForEach-Object { Log('  · ' + $_.Path + ' ? ' + $_.Error) }
  }
  $global:FailCount += $errs.Count
  if (($failReasons['Locked']+$failReasons['Access']+$failReasons['LongPath']+$failReasons['Unknown']) -gt 0){
    Log( ('  ? 실패 사유 집계: locked={0}, access={1}, longpath={2}, unknown={3}' -f $failReasons['Locked'],$failReasons['Access'],$failReasons['LongPath'],$failReasons['Unknown']) )
  }
}
function Pending-Reboot{
  try{
    $keys=@(
      'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending',
      'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired',
      'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\PendingFileRenameOperations'
    )
    foreach($k in $keys){ if (Test-Path $k){ return $true } }
  }catch{}
  return $false
}

# 시작 정보
$rootTemp   = $env:TEMP
$pref       = Join-Path $env:SystemRoot 'Prefetch'
$shader     = Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\ShaderCache'
$winTemp    = Join-Path $env:SystemRoot 'Temp'
$freeBefore = Get-FreeSpaceMB $rootTemp

Log('== 임시파일 정리(기본 모드) ==')
try {
  $isAdmin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
  if (-not $isAdmin) { Log('※ 관리자 권한이 아니어서 일부 시스템/앱 캐시가 남을 수 있습니다.'); $Warns.Add('not_admin') | Out-Null }
} catch {}

if (Pending-Reboot){ Log('※ 재부팅 보류 상태 감지: 일부 파일 잠금 가능'); $Warns.Add('pending_reboot') | Out-Null }

# TEMP
" + Phase("%TEMP% 정리") + @"
Log('TEMP = ' + $rootTemp)
$pre = Stat-Dir $rootTemp
Log(('- 대상(탐색): {0}개(파일 {1}개), 용량: {2:N2} MB' -f $pre.Count, $pre.FileCount, $pre.SizeMB))
Remove-OldChildren $rootTemp

# WinTemp (옵션)
if (" + (includeWinTemp ? "$true" : "$false") + @") {
  if (Test-Path $winTemp) {
    Log('WinTemp = ' + $winTemp)
    $preW = Stat-Dir $winTemp
    Log(('- 대상(탐색): {0}개(파일 {1}개), 용량: {2:N2} MB' -f $preW.Count, $preW.FileCount, $preW.SizeMB))
    Remove-OldChildren $winTemp
  }
}

# Prefetch
" + Phase("Prefetch 정리") + @"
Log('Prefetch = ' + $pref)
if (Test-Path $pref) {
  $preP = Stat-Dir $pref
  Log(('- 대상(탐색): {0}개(파일 {1}개), 용량: {2:N2} MB' -f $preP.Count, $preP.FileCount, $preP.SizeMB))
  Remove-OldChildren $pref
}

# ShaderCache
if (Test-Path $shader) {
  Log('- ShaderCache = ' + $shader)
  try {
    Check-Quota
    $preS = Stat-Dir $shader
    Remove-Item -LiteralPath $shader -Recurse -Force -ErrorAction Stop
    $DeletedBytes += [int64]($preS.SizeBytes)
    $TouchedItems++
    Write-Output '__PROG:100:ShaderCache 삭제'
  } catch {
    if ($_.Exception.Message -match '제한 도달') { Log('※ ' + $_.Exception.Message) }
    else { $FailCount++; $PendingPaths.Add($shader) | Out-Null; Log('- ShaderCache 실패: ' + $_.Exception.Message) }
  }
} else { Log('- ShaderCache 없음') }

# GPU/브라우저 캐시(프로필 전체)
$gpuGlobs = @(
  (Join-Path $env:LOCALAPPDATA 'Microsoft\Edge\User Data\*\GPUCache'),
  (Join-Path $env:LOCALAPPDATA 'Google\Chrome\User Data\*\GPUCache'),
  (Join-Path $env:LOCALAPPDATA 'BraveSoftware\Brave-Browser\User Data\*\GPUCache')
)
foreach($g in $gpuGlobs){
  Get-ChildItem -Path $g -Force -ErrorAction SilentlyContinue | ForEach-Object {
    $gpuDir = $_.FullName
    try{
      Check-Quota
      $preG = 0
      try { $preG = ((Get-ChildItem -LiteralPath $_.FullName -Force -Recurse -File -ErrorAction SilentlyContinue | Measure-Object -Sum Length).Sum) } catch {}
      Remove-Item -LiteralPath $_.FullName -Recurse -Force -ErrorAction Stop
      $DeletedBytes += [int64]$preG
      $TouchedItems++
    } catch {
      if ($_.Exception.Message -match '제한 도달') { Log('※ ' + $_.Exception.Message); break }
      $FailCount++; $PendingPaths.Add($gpuDir) | Out-Null
      Log('- GPUCache 실패: ' + $gpuDir + ' — ' + $_.Exception.Message)
    }
  }
}

$freeAfter = Get-FreeSpaceMB $rootTemp
$deltaMB = if ($freeBefore -ne $null -and $freeAfter -ne $null) { [math]::Round(($freeAfter-$freeBefore),2) } else { $null }
Log('')
Log(('결과: 삭제대상/처리수={0}, 실패={1}, 증가 FreeSpace={2} MB' -f $TouchedItems, $FailCount, $(if($deltaMB -ne $null){$deltaMB}else{'N/A'})))

# 실패 항목 재부팅 예약
$scheduled = $false
if ($FailCount -gt 0 -and $PendingPaths.Count -gt 0) {
  Schedule-Reboot-Cleanup -Paths $PendingPaths | ForEach-Object { if ($_ -is [bool]) { $scheduled = $_ } else { $_ } }
  if ($scheduled) {
    Log('※ 잠금된 항목을 다음 부팅 시 자동으로 정리하도록 예약했습니다.')
    Log('→ 원활한 정리를 위해 **재부팅**해 주세요.')
  } else {
    Log('※ 재부팅 자동 정리 예약에 실패했습니다. 재부팅 후 한 번 더 실행해 주세요.')
  }
}

Log('※ 일부 앱/게임은 첫 실행 시 캐시 재생성으로 잠깐 느릴 수 있습니다.(정상)')
");
            // Prints one compressed JSON line after a "__JSON:" prefix so it can be told apart
            // from log lines. $scheduled stays false when nothing failed, and deltaFreeMB is null
            // when either free-space reading could not be taken. limitMB is converted back from
            // bytes, so a limitMB of 500 reports 500.
            sb.AppendLine(@"
if ($UseJson){
  $o=[ordered]@{
    mode='basic'
    olderHours=$OlderHours
    touched=$TouchedItems
    fail=$FailCount
    deletedMB=[math]::Round($DeletedBytes/1MB,2)
    freeBeforeMB=$freeBefore
    freeAfterMB=$freeAfter
    deltaFreeMB=$deltaMB
    warns=$Warns
    durationSec=(NowSeconds)
    limitMB=([int]($LimitBytes/1MB))
    maxSeconds=$MaxSeconds
    scheduledRebootCleanup=$scheduled
  } | ConvertTo-Json -Compress
  Write-Output ('__JSON:' + $o)
}
");
            // Normal end of basic mode: the lock file is removed so the next run is not turned
            // away.
            sb.AppendLine("try { if (Test-Path $LockFile) { Remove-Item -LiteralPath $LockFile -Force -ErrorAction SilentlyContinue } } catch {}");
            return sb.ToString();
        }
        else
        {
            // All three safe-mode options default to true, so safe=true alone only previews. It
            // still ends the browser and WebView2 processes, because Stop-IfNeeded does not check
            // $DryRun.
            bool dryRun = GetBool(args, "dryRun", true);                    // 안전 모드 미리보기
            bool kill = GetBool(args, "kill", true);                      // 안전 모드 엔진 종료
            bool programData = GetBool(args, "programData", true);         // ProgramData 로그 정리

            if (withPhaseMarkers) sb.AppendLine(Phase("안전 AppData 캐시(미리보기 기본)"));
            // Emitted as PowerShell booleans that Try-RemoveDir, Try-RemoveFile, Stop-IfNeeded and
            // the ProgramData block read at run time.
            sb.AppendLine("$DryRun = " + (dryRun ? "$true" : "$false"));
            sb.AppendLine("$KillBrowserEngines = " + (kill ? "$true" : "$false"));
            sb.AppendLine("$AlsoProgramDataLogs = " + (programData ? "$true" : "$false"));
            // This is a C# interpolated verbatim string, so every PowerShell brace is doubled,
            // while $names pass through unchanged. Try-RemoveDir skips a folder whose own name is a
            // deny name; -contains compares case-insensitively. Each report entry is added before
            // the dry-run check, so previews and deletions are listed the same way. Reaching the
            // time or size limit breaks out of the sweep loop that called them.
            sb.AppendLine($@"
Log('== RC Safe AppData Cleaner ==')
Log('DryRun = ' + $DryRun)

function NowSeconds(){{ return [int]((Get-Date) - $StartTime).TotalSeconds }}
function Check-Quota {{
  if ($MaxSeconds -gt 0 -and (NowSeconds) -ge $MaxSeconds) {{ throw '시간 제한 도달' }}
  if ($LimitBytes  -gt 0 -and $DeletedBytes -ge $LimitBytes) {{ throw '용량 제한 도달' }}
}}
$Local  = $env:LOCALAPPDATA
$Roam   = $env:APPDATA
$Pkg    = Join-Path $Local 'Packages'
$VallazaWV = Join-Path $Local 'Vallaza\WebView2Profile'

# 이름 화이트리스트
$SafeFolderNames = @('Temp','temp','Cache','cache','Caches','LocalCache','CacheStorage','Code Cache','GPUCache','ShaderCache','CrashDumps','Logs','log','logs')

# 경로 글롭(프로필 전체)
$SafePathGlobs = @(
  ""$Local\Microsoft\Edge\User Data\*\Cache*"",
  ""$Local\Microsoft\Edge\User Data\*\Code Cache*"",
  ""$Local\Microsoft\Edge\User Data\*\GPUCache*"",
  ""$Local\Google\Chrome\User Data\*\Cache*"",
  ""$Local\Google\Chrome\User Data\*\Code Cache*"",
  ""$Local\Google\Chrome\User Data\*\GPUCache*"",
  ""$Local\BraveSoftware\Brave-Browser\User Data\*\Cache*"",
  ""$Local\BraveSoftware\Brave-Browser\User Data\*\Code Cache*"",
  ""$Local\BraveSoftware\Brave-Browser\User Data\*\GPUCache*"",
  ""$Local\Microsoft\Windows\WebCache\*"",
  ""$VallazaWV\*"",
  ""$Local\Microsoft\VisualStudio\*\ComponentModelCache\*"",
  ""$Local\Microsoft\dotnet\Telemetry\*"",
  ""$Local\npm-cache\*"",
  ""$Local\Discord\*Cache*"",
  ""$Roam\Discord\*Cache*"",
  ""$Local\Battle.net\Cache\*"",
  ""$Pkg\*\AC\*\Cache*"",
  ""$Pkg\*\AC\Temp\*"",
  ""$Pkg\*\LocalCache*"",
  ""$Pkg\*\TempState*"")

# 제외 패턴(설정/DB/세션 등)
$DenyNames = @('IndexedDB','Local Storage','Session Storage','Databases','Service Worker','Storage','User Data','Preferences','Sessions','File System','Cookies','Cookie','Local State','GPUCacheData')

function Stop-IfNeeded {{
  if (-not $KillBrowserEngines) {{ return }}
  $procs = @('msedgewebview2','msedge','chrome','brave','discord')
  foreach ($p in $procs) {{ try {{ taskkill /im ""$p.exe"" /f 2>$null | Out-Null }} catch {{}} }}
}}

function Get-Size([IO.DirectoryInfo]$dir) {{
  try {{ return ($dir.EnumerateFiles('*','AllDirectories') | Measure-Object -Sum Length).Sum }}
  catch {{ return 0 }}
}}

$Report = [System.Collections.Generic.List[object]]::new()

function Try-RemoveDir([string]$path) {{
  try {{
    if (-not (Test-Path -LiteralPath $path)) {{ return }}
    $di = Get-Item -LiteralPath $path -ErrorAction SilentlyContinue
    if ($null -eq $di -or -not $di.PSIsContainer) {{ return }}
    if ($DenyNames -contains $di.Name) {{ return }}

    $size = Get-Size $di
    $Report.Add([pscustomobject]@{{ Path=$di.FullName; SizeBytes=$size; SizeMB=[math]::Round($size/1MB,2); Action=$(if ($DryRun) {{ 'Preview' }} else {{ 'Delete' }}) }})
    if (-not $DryRun) {{
      Check-Quota
      Remove-Item -LiteralPath $di.FullName -Recurse -Force -ErrorAction Stop
      $global:DeletedBytes += [int64]$size
      $global:TouchedItems++
    }}
  }} catch {{
    if ($_.Exception.Message -match '제한 도달') {{ Log('※ ' + $_.Exception.Message); break }}
    $global:FailCount++; $global:PendingPaths.Add($path) | Out-Null
  }}
}}

function Try-RemoveFile([string]$filePath) {{
  try{{
    $fi = Get-Item -LiteralPath $filePath -ErrorAction SilentlyContinue
    if ($null -eq $fi -or $fi.PSIsContainer) {{ return }}
    $Report.Add([pscustomobject]@{{ Path=$fi.FullName; SizeBytes=$fi.Length; SizeMB=[math]::Round($fi.Length/1MB,2); Action=$(if ($DryRun) {{ 'Preview' }} else {{ 'Delete' }}) }})
    if (-not $DryRun) {{
      Check-Quota
      Remove-Item -LiteralPath $fi.FullName -Force -ErrorAction Stop
      $global:DeletedBytes += [int64]$fi.Length
      $global:TouchedItems++
    }}
  }} catch {{
    if ($_.Exception.Message -match '제한 도달') {{ Log('※ ' + $_.Exception.Message); break }}
    $global:FailCount++; $global:PendingPaths.Add($filePath) | Out-Null
  }}
}}
");
            // 엔진 종료(옵션)
            if (withPhaseMarkers) sb.AppendLine(Phase("엔진 종료"));
            // Both stoppers run before any sweep, so the listed processes are ended before their
            // cache folders are touched. Stop-DevIfNeeded does nothing unless killDev was set.
            sb.AppendLine("Stop-IfNeeded\r\nStop-DevIfNeeded\r\n");

            // 0차: 전체 루트에서 이름기반 + 경로기반 스윕
            if (withPhaseMarkers) sb.AppendLine(Phase("이름 기반 스윕"));
            // Walks every folder under the three roots and passes each one whose name is in
            // $SafeFolderNames (case-insensitive) to Try-RemoveDir. Packages lies inside
            // LOCALAPPDATA, so it is walked twice. When deleting, a folder already gone fails
            // Test-Path and is skipped. In preview nothing is removed, so a nested match or a
            // second visit adds another report entry.
            sb.AppendLine(@"
foreach($root in @($Local,$Roam,$Pkg)){
  if (-not (Test-Path $root)) { continue }
  Get-ChildItem -LiteralPath $root -Directory -Recurse -ErrorAction SilentlyContinue |
    Where-Object { $SafeFolderNames -contains $_.Name } |
    ForEach-Object { Try-RemoveDir -path $_.FullName }
}
");
            if (withPhaseMarkers) sb.AppendLine(Phase("경로 기반 스윕"));
            // -Path expands the wildcards, so "Cache*" also matches names such as "Cache_Data".
            // Each match goes to Try-RemoveDir or Try-RemoveFile depending on whether it is a
            // container, and deny names still apply to folders.
            sb.AppendLine(@"
foreach ($g in $SafePathGlobs) {
  Get-ChildItem -Path $g -Force -ErrorAction SilentlyContinue | ForEach-Object {
    if ($_.PSIsContainer) { Try-RemoveDir $_.FullName } else { Try-RemoveFile $_.FullName }
  }
}
");
            // ProgramData (ReportQueue/WER 등)
            if (withPhaseMarkers) sb.AppendLine(Phase("ProgramData 스윕"));
            // The WER targets without a wildcard and those ending in "\*" both list only their
            // children, so the target folders themselves remain. In preview $DeletedBytes stays 0,
            // so the total line shows 0 MB next to the full entry count. Reboot cleanup is
            // scheduled only when files were actually deleted and some removals failed. The report
            // table is sorted largest first and logged one line at a time.
            sb.AppendLine(@"
if ($AlsoProgramDataLogs) {
  $PD = $env:ProgramData
  $targets = @(
    ""$PD\Microsoft\Windows\WER\ReportQueue"",
    ""$PD\Microsoft\Windows\WER\Temp"",
    ""$PD\Microsoft\Windows\WER\ReportArchive"",
    ""$PD\Microsoft\Windows\Power Efficiency Diagnostics\*"",
    ""$PD\Microsoft\Windows\DeviceMetadataCache\*""
  )
  foreach ($t in $targets) {
    Get-ChildItem -Path $t -Force -ErrorAction SilentlyContinue | ForEach-Object {
      if ($_.PSIsContainer) { Try-RemoveDir $_.FullName } else { Try-RemoveFile $_.FullName }
    }
  }
}

$TotalMB = [math]::Round($DeletedBytes/1MB,2)

try {
  $Report | Sort-Object -Property SizeBytes -Descending | Format-Table -AutoSize | Out-String -Width 200 | ForEach-Object { Log($_.TrimEnd()) }
} catch {}

# 실패 항목 재부팅 예약
$scheduled = $false
if ($FailCount -gt 0 -and $PendingPaths.Count -gt 0 -and -not $DryRun) {
  Schedule-Reboot-Cleanup -Paths $PendingPaths | ForEach-Object { if ($_ -is [bool]) { $scheduled = $_ } else { $_ } }
  if ($scheduled) {
    Log('※ 잠금된 항목을 다음 부팅 시 자동으로 정리하도록 예약했습니다.')
    Log('→ 원활한 정리를 위해 **재부팅**해 주세요.')
  } else {
    Log('※ 재부팅 자동 정리 예약에 실패했습니다. 재부팅 후 한 번 더 실행해 주세요.')
  }
}

Log('')
Log(('총 대상: {0}개, 합계: {1} MB {2}' -f $Report.Count, $TotalMB, $(if($DryRun){'(미리보기)'}else{'(삭제완료)'})))
Log('※ 일부 앱/게임은 첫 실행 시 캐시 재생성으로 잠깐 느릴 수 있습니다.(정상)')

if ($DryRun) { Log('※ 실제 삭제하려면 safe=true,dryRun=false 로 다시 실행하세요.') }

if ($UseJson){
  $o=[ordered]@{
    mode='safe'
    dryRun=$DryRun
    olderHours=$OlderHours
    touched=$TouchedItems
    fail=$FailCount
    deletedMB=[math]::Round($DeletedBytes/1MB,2)
    durationSec=(NowSeconds)
    limitMB=([int]($LimitBytes/1MB))
    maxSeconds=$MaxSeconds
    warns=$Warns
    scheduledRebootCleanup=$scheduled
  } | ConvertTo-Json -Compress
  Write-Output ('__JSON:' + $o)
}
");
            // Normal end of safe mode: the lock file is removed, just as at the end of basic mode.
            sb.AppendLine("try { if (Test-Path $LockFile) { Remove-Item -LiteralPath $LockFile -Force -ErrorAction SilentlyContinue } } catch {}");
            return sb.ToString();
        }
    }

    // --- helpers ---
    private static bool GetBool(IDictionary<string, string> args, string key, bool defVal)
    {
        // A missing or blank value gives the default. Any other value is true only for "1",
        // "true", "yes" or "y" after trimming, in any case. For example, dryRun="TRUE " gives
        // true, while "on" or a typo gives false even where the default is true.
        if (!args.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v)) return defVal;
        v = v.Trim().ToLowerInvariant();
        return v == "1" || v == "true" || v == "yes" || v == "y";
    }
    private static int GetInt(IDictionary<string, string> args, string key, int defVal)
    {
        // A missing, blank or unparsable value gives the default, so "2.5" or a number too large
        // for int yields defVal. A negative number such as "-3" parses and is returned unchanged.
        if (!args.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v)) return defVal;
        if (int.TryParse(v.Trim(), out var x)) return x;
        return defVal;
    }
}
