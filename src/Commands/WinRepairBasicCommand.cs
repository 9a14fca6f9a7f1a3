using System;
using System.Collections.Generic;

namespace Vallaza.Agent.Service.Commands
{
    public sealed class WinRepairBasicCommand : ICommand
    {
        public string Name => "win_repair_basic";
        public string Description => "SFC/DISM 시스템 파일 검사·복구 + (옵션) Windows Update 리셋";

        // 지원 인자:
        //  - wu_reset: true | false (기본 false)
        //  - scanhealth: true | false (기본 true)  // DISM /ScanHealth 먼저 수행
        public IReadOnlyDictionary<string, string> AllowedArgs => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["wu_reset"]   = "true | false (기본: false)",
            ["scanhealth"] = "true | false (기본: true)"
        };

        /// <summary>
        /// Mutates args in place: afterwards both keys exist and hold exactly "true" or "false".
        /// </summary>
        public bool SanitizeArgs(Dictionary<string, string> args, out string error)
        {
            error = null;

            bool ParseBool(string key, bool def)
            {
                // Missing, empty or whitespace-only values take the default, which is written
                // back.
                if (!args.TryGetValue(key, out var val) || string.IsNullOrWhiteSpace(val))
                {
                    args[key] = def ? "true" : "false";
                    return true;
                }
                // bool.TryParse ignores case, so "TRUE" is rewritten as "true"; values like "yes"
                // or "1" fail.
                if (bool.TryParse(val, out var b))
                {
                    args[key] = b ? "true" : "false";
                    return true;
                }
                return false;
            }

            // Checks stop at the first bad key, so a bad wu_reset hides a bad scanhealth.
            if (!ParseBool("wu_reset", false))    { error = "wu_reset 값은 true/false 여야 합니다."; return false; }
            if (!ParseBool("scanhealth", true))   { error = "scanhealth 값은 true/false 여야 합니다."; return false; }

            return true;
        }

        // PowerShell 스크립트 상세 설명
        //
        // 이 커맨드는 **시스템 무결성 복구(손상된 시스템 파일/윈도우 구성요소 교체)**를 수행합니다.
        // PowerShell 측에서 OS 명령을 순차 실행하고, 각 단계를 로그로 남긴 뒤 마지막에 종료코드를 표준화합니다.
        //
        // ① 전역 설정
        //   - $ErrorActionPreference = 'Continue’ : 한 단계 실패해도 전체 흐름 유지
        //   - [Console]::OutputEncoding = UTF8 : 한글 로그가 깨지지 않도록 강제
        //
        // ② _Phase("NAME") 함수
        //   - 에이전트가 파이프로 피를 읽어 “현재 단계”를 화면/로그에 표시할 수 있게 표시자를 출력
        //   - withPhaseMarkers=false이면 아무 것도 출력하지 않음
        //
        // ③ Invoke-CmdLogged(title, cmdLine, logPath)
        //   - cmd.exe로 주어진 커맨드를 "숨김" 실행
        //   - 표준출력/표준오류를 logPath에 저장(UTF-8)
        //   - 출력문 안의 __EC:<ExitCode> 또는 실제 ExitCode를 파싱해서 요약/반환
        //   - try/catch/finalize로 예외/마무리 처리 시 항상 __EC 한 줄을 내보냄(상위에서 EC 파싱 실패해도 표준화 보장)
        //
        // ④ 관리자 권한 체크
        //   - 권한 없으면 __EC:5 출력 후 즉시 종료(sfc/dism은 관리자 권한 필요)
        //
        // ⑤ 로그 디렉터리 생성
        //   - %TEMP%\WinRepairBasic_<timestamp> 하위에 명령별 로그 파일 생성
        //
        // ⑥ 단계 실행
        //   1) SFC /SCANNOW
        //      - 보호된 시스템 파일을 검사하고 손상 발견 시 캐시에서 복구 시도
        //      - 로그: sfc_scannow.log
        //
        //   2) (옵션) DISM /ScanHealth → /RestoreHealth
        //      - ScanHealth: 이미지 무결성 스캔
        //      - RestoreHealth: 손상된 구성요소 복구(인터넷/WSUS 필요 가능)
        //      - 로그: dism_scanhealth.log / dism_restorehealth.log
        //
        //   3) (옵션) Windows Update 리셋
        //      - wuauserv/bits/cryptsvc 중지 → SoftwareDistribution/catroot2 스왑(.bak_<ts>) → 서비스 재시작
        //      - 캐시/구성 초기화로 WU 재조립 유도 (주의: 디스크 공간, NW 소모)
        //
        //   4) 최종 요약
        //      - 각 단계 ExitCode/Log 경로를 모아 Summary로 출력
        //      - 마지막에 __EC:<대표값> (보통 RestoreHealth나 SFC 중 존재하는 EC) 출력
        //
        // 참고:
        //   - SFC/DISM 성공 시 종료코드는 환경에 따라 0 외에 3010(재부팅 필요) 등이 섞일 수 있음
        //   - 상위 Executor에서 EC 파싱 실패 시 에러 처리하지 않도록 __EC 출력 보장
        //
        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
        {
            // These are the same defaults as SanitizeArgs, recomputed so unsanitized or unparsable
            // input still yields a script: wu_reset stays off unless it parses as true.
            bool wu_reset   = args.TryGetValue("wu_reset", out var s1) && bool.TryParse(s1, out var b1) && b1;
            // scanhealth stays on unless it parses as false.
            bool scanhealth = !args.TryGetValue("scanhealth", out var s2) || !bool.TryParse(s2, out var b2) || b2;

            // In this interpolated verbatim string, `""` is one quote and `{{ }}` are PowerShell
            // braces. The bools insert as "True"/"False", hence `.ToLower()` before the script
            // compares them to 'true'.
            string script = $@"
# ===== WinRepairBasic =====
$ErrorActionPreference = 'Continue'
$ProgressPreference = 'SilentlyContinue'
$InformationPreference = 'Continue'
$VerbosePreference = 'Continue'

# UTF-8 콘솔 강제(파워셸 출력)
try {{ [Console]::OutputEncoding = [System.Text.Encoding]::UTF8 }} catch {{ }}

function _Phase([string]$name) {{
    {(withPhaseMarkers ? "Write-Output \"__PHASE:$name\"" : "")}
}}

function Invoke-CmdLogged([string]$title, [string]$cmdLine, [string]$logPath) {{
    try {{
        _Phase(""BEGIN_"" + $title)
        $parent = Split-Path -Parent $logPath
        if ($parent -and !(Test-Path $parent)) {{ New-Item -ItemType Directory -Path $parent -Force | Out-Null }}

        $fullCmd = ""/d /v:ON /c chcp 65001 > nul & "" + $cmdLine + "" & echo __EC:!ERRORLEVEL!""
        $psi = New-Object System.Diagnostics.ProcessStartInfo
        $psi.FileName = 'cmd.exe'
        $psi.Arguments = $fullCmd
        $psi.UseShellExecute = $false
        $psi.RedirectStandardOutput = $true
        $psi.RedirectStandardError  = $true
        $psi.CreateNoWindow = $true

        $p = New-Object System.Diagnostics.Process
        $p.StartInfo = $psi
        [void]$p.Start()
        $stdOut = $p.StandardOutput.ReadToEnd()
        $stdErr = $p.StandardError.ReadToEnd()
        $p.WaitForExit()

        # 로그 저장(UTF-8)
        $stdOut | Out-File -FilePath $logPath -Encoding utf8
        if ($stdErr) {{ ""`n===== STDERR =====`n"" + $stdErr | Out-File -FilePath $logPath -Encoding utf8 -Append }}

        # 에러코드 파싱
        $ec = 0
        if ($stdOut -match ""__EC:(-?\d+)"") {{ $ec = [int]$Matches[1] }} else {{ $ec = $p.ExitCode }}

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
        _Phase(""END_"" + $title)
    }}
}}

# 관리자 권한 확인
$IsAdmin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
           ).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
if (-not $IsAdmin) {{
    Write-Output ""[주의] 관리자 권한이 필요합니다.""
    Write-Output ""__EC:5""
    return
}}

$temp = [IO.Path]::GetTempPath().TrimEnd('\','/')
$ts   = Get-Date -Format 'yyyyMMdd_HHmmss'
$base = Join-Path $temp ""WinRepairBasic_$ts""
New-Item -ItemType Directory -Path $base -Force | Out-Null

# 요약 수집
$Summary = @()

# 1) SFC
_Phase('SFC 1/2')
$sfcLog = Join-Path $base 'sfc_scannow.log'
Invoke-CmdLogged -title 'SFC /SCANNOW' -cmdLine 'sfc /scannow' -logPath $sfcLog | ForEach-Object {{ if ($_ -is [int]) {{ $sfcEc = $_ }} else {{ $_ }} }}
$Summary += ('SFC: ExitCode={{0}} Log={{1}}' -f $sfcEc, $sfcLog)

# 2) DISM(/ScanHealth) → /RestoreHealth
if ('{scanhealth}'.ToLower() -eq 'true') {{
    _Phase('DISM_SCANHEALTH')
    $dismScanLog = Join-Path $base 'dism_scanhealth.log'
    Invoke-CmdLogged -title 'DISM /ScanHealth' -cmdLine 'dism /online /cleanup-image /scanhealth' -logPath $dismScanLog | ForEach-Object {{ if ($_ -is [int]) {{ $scanEc = $_ }} else {{ $_ }} }}
    $Summary += ('DISM ScanHealth: ExitCode={{0}} Log={{1}}' -f $scanEc, $dismScanLog)
}}

_Phase('DISM RestoreHealth')
$dismRestoreLog = Join-Path $base 'dism_restorehealth.log'
Invoke-CmdLogged -title 'DISM /RestoreHealth' -cmdLine 'dism /online /cleanup-image /restorehealth' -logPath $dismRestoreLog | ForEach-Object {{ if ($_ -is [int]) {{ $restoreEc = $_ }} else {{ $_ }} }}
$Summary += ('DISM RestoreHealth: ExitCode={{0}} Log={{1}}' -f $restoreEc, $dismRestoreLog)

# 3) (옵션) Windows Update 리셋
$WU_Do = '{wu_reset}'.ToLower() -eq 'true'
if ($WU_Do) {{
    _Phase('WU_RESET')
    try {{
        Write-Output 'WU 서비스 중지...'
        net stop wuauserv /y | Out-Null
        net stop bits /y | Out-Null
        net stop cryptsvc /y | Out-Null

        $sd = 'C:\Windows\SoftwareDistribution'
        $cr = 'C:\Windows\System32\catroot2'
        if (Test-Path $sd) {{ Rename-Item $sd ($sd + '.bak_' + $ts) -ErrorAction SilentlyContinue -ErrorVariable +wuErr }}
        if (Test-Path $cr) {{ Rename-Item $cr ($cr + '.bak_' + $ts) -ErrorAction SilentlyContinue -ErrorVariable +wuErr }}

        Write-Output 'WU 서비스 시작...'
        net start cryptsvc | Out-Null
        net start bits | Out-Null
        net start wuauserv | Out-Null
        if ($wuErr) {{ throw $wuErr[0] }}

        $Summary += 'WU Reset: OK (서비스 재시작 및 캐시 재생성)'
        Write-Output '__EC:0'
    }}
    catch {{
        $Summary += ('WU Reset: 실패 - ' + $_.Exception.Message)
        Write-Output '__EC:-1'
    }}
    finally {{
        _Phase('END_WU_RESET')
    }}
}} else {{
    $Summary += 'WU Reset: 건너뜀'
}}

# 4) 최종 요약
_Phase('SUMMARY')
Write-Output '=== WinRepairBasic Summary ==='
$Summary | ForEach-Object {{ Write-Output (' - ' + $_) }}
Write-Output ('=== Logs saved under: ' + $base)

# 5) 종료 코드(대표값): SFC/DISM 중 가장 마지막 EC를 참고
$finalEc = if ($restoreEc -ne $null) {{ [int]$restoreEc }} elseif ($sfcEc -ne $null) {{ [int]$sfcEc }} else {{ 0 }}
Write-Output ('__EC:{{0}}' -f $finalEc)
";
            return script;
        }
    }
}
