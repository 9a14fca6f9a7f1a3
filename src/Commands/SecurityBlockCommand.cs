/*
 * Turns a list of program paths into a PowerShell script that adds Windows Firewall rules blocking
 * those executables in both directions. BuildScript embeds the caller's paths and its expand and
 * recurse options as escaped literals. It then appends helper functions, an expansion stage and an
 * apply stage, which pass data through the script variables $inputPrograms, $expandMode,
 * $recurseFlag and $targets. Expansion turns each seed into executables: folders by listing, .txt
 * files by reading one path per line, and executables by a related-file or vendor-folder search
 * chosen by the mode. With phase markers on, each stage starts with a __PHASE line, and __LOG,
 * __WARN, __APPLY and __DONE lines report progress.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
namespace Vallaza.Agent.Service.Commands;

public sealed class SecurityBlockCommand : ICommand {
    public string Name => "security_block";
    /// <summary>
    /// Keys a caller may pass, with their help text; only programs is checked in SanitizeArgs, and
    /// BuildScript falls back to smart and true when expand or recurse is absent.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,string> _allowedArgs =
        new ReadOnlyDictionary<string,string>(new Dictionary<string,string>
        {
            ["programs"] = "semicolon or newline separated absolute paths (folder/exe/.txt list)",
            ["expand"]   = "none|smart|vendor|deep (default smart; deep=vendor alias)",
            ["recurse"]  = "true|false (default true)"
        });

    public IReadOnlyDictionary<string,string> AllowedArgs => _allowedArgs;

    /// <summary>
    /// Fails only when programs is missing or blank; expand and recurse pass unchecked, and an
    /// expand value other than smart, vendor or deep reaches the script's plain branch, which
    /// blocks an executable seed by itself alone.
    /// </summary>
    public bool SanitizeArgs(Dictionary<string, string> args, out string? error) {
        error = null;
        if (!args.TryGetValue("programs", out var raw) || string.IsNullOrWhiteSpace(raw)) {
            error = "프로그램 경로를 한 줄에 하나씩 입력하세요.";
            return false;
        }
        return true;
    }

    public string BuildScript(Dictionary<string,string> args, bool withPhaseMarkers) {
        // Carries its own newline because it is added with Append, not AppendLine; with markers
        // off it adds nothing.
        string Phase(string t) => withPhaseMarkers ? $"Write-Output \"__PHASE: {t}\"\n" : string.Empty;
        // Doubles every straight or typographic single quote, since PowerShell ends a
        // single-quoted string at any of them; C:\It's\a.exe becomes C:\It''s\a.exe and stays one
        // literal.
        static string Esc(string v) => Regex.Replace(v, "['\u2018\u2019\u201A\u201B]", "$0$0");

        var raw = args.TryGetValue("programs", out var x) ? (x ?? "") : "";
        // Carriage returns are dropped, the text is split on semicolons, newlines and tabs, and
        // spaces and double quotes are stripped from each piece; "C:\A\a.exe"; C:\B followed by
        // CRLF gives C:\A\a.exe and C:\B.
        var items = raw.Replace("\r","")
                       .Split(new[] { ';', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(x => x.Trim(' ', '"'))
                       .Where(x => !string.IsNullOrWhiteSpace(x))
                       .ToArray();
        // Becomes the body of a PowerShell array literal; with no items the script gets @() and
        // the validate step throws.
        var psItems = string.Join(", ", items.Select(p => $"'{Esc(p)}'"));
        // A missing expand means smart and a missing recurse means true; both are trimmed and
        // lowercased before being quoted into the script.
        var expand   = (args.TryGetValue("expand", out var e) ? e : "smart").Trim().ToLowerInvariant();
        var recurse  = (args.TryGetValue("recurse", out var r) ? r : "true").Trim().ToLowerInvariant();

        var sb = new StringBuilder();
        sb.Append(Phase("validate"));
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine($"$inputPrograms = @({psItems})");
        sb.AppendLine($"$expandMode    = @('{Esc(expand)}')");
        // Only the value true turns recursion on; false, yes or 1 all leave it off.
        sb.AppendLine($"$recurseFlag   = @('{Esc(recurse)}') -contains 'true'");
        // vendor and deep force recursion on, whatever the recurse argument says.
        sb.AppendLine($"if ($expandMode -in @('vendor','deep')) {{ $recurseFlag = $true }}");
        // Under Stop this throw ends the script before the helpers are even defined, so nothing on
        // the machine changes.
        sb.AppendLine($"if (-not $inputPrograms -or $inputPrograms.Count -eq 0) {{ throw '입력된 경로가 없습니다.' }}");
        sb.AppendLine();
        // The helpers only read the system. Expand-Related gathers the executables beside a file
        // and, when recursing, those anywhere under its bin, x64, x86, app, update, win32 and
        // win64 subfolders plus name matches in the same folder. Is-SystemProtectedPath reports a
        // path whose resolved form starts with the Windows System32, SysWOW64 or WinSxS folder,
        // and treats a path that cannot be resolved as unprotected.
        sb.Append(Phase("utils"));

        // 헬퍼 (기본 + 벤더 확장 + 레지스트리/서비스/스케줄러 증거) + 시스템 보호경로 필터
        sb.AppendLine(@"
function Normalize-Path([string]$p) {
  if (-not $p) { return $null }
  $p = $p.Trim().Trim('""')
  return [Environment]::ExpandEnvironmentVariables($p)
}
function Is-Exe([string]$p) { return ($p -match '\.exe$') -and (Test-Path $p -PathType Leaf) }
function Read-ListFromTxt([string]$txtPath) {
  if (Test-Path $txtPath -PathType Leaf) {
    (Get-Content -Path $txtPath -ErrorAction Stop) | Where-Object { $_ -and $_.Trim().Length -gt 0 }
  } else { @() }
}
function Get-ExeFromDir([string]$dir, [bool]$recurse) {
  if (-not (Test-Path $dir -PathType Container)) { return @() }
  $opt = @{ Path=$dir; Filter='*.exe'; File=$true; ErrorAction='SilentlyContinue' }
  if ($recurse) { $opt['Recurse'] = $true }
  (Get-ChildItem @opt | Select-Object -ExpandProperty FullName)
}
function Expand-Related([string]$exePath, [bool]$recurse) {
  $list = @()
  if (-not (Test-Path $exePath -PathType Leaf)) { return $list }
  $dir = Split-Path -Parent $exePath
  $list += Get-ExeFromDir $dir $false
  if ($recurse) {
    $cands = @('bin','x64','x86','app','update','win32','win64')
    foreach ($c in $cands) { $d = Join-Path $dir $c; $list += Get-ExeFromDir $d $true }
    $base = [System.IO.Path]::GetFileNameWithoutExtension($exePath)
    $list += Get-ChildItem -Path $dir -Filter ""$base*.exe"" -File -ErrorAction SilentlyContinue | % FullName
    $list += Get-ChildItem -Path $dir -Filter ""*$base*.exe"" -File -ErrorAction SilentlyContinue | % FullName
  }
  $list | Sort-Object -Unique
}
# 시스템 보호 경로(기본 제외)
function Is-SystemProtectedPath([string]$p) {
  if (-not $p) { return $false }
  try {
    $rp = (Resolve-Path -LiteralPath $p -ErrorAction SilentlyContinue).Path
    if (-not $rp) { return $false }
    $win = $env:WINDIR
    $checks = @(
      (Join-Path $win 'System32'),
      (Join-Path $win 'SysWOW64'),
      (Join-Path $win 'WinSxS')
    ) | ForEach-Object { $_.TrimEnd('\') }
    foreach ($c in $checks) {
      if ($rp.StartsWith($c, [StringComparison]::OrdinalIgnoreCase)) { return $true }
    }
  } catch { }
  return $false
}

# 벤더 루트(파일 메타데이터/서명 + ProgramFiles/ProgramData/Common Files) + Uninstall/서비스/작업 스케줄러
function Get-VendorRootsAggressive([string]$exe) {
  $roots = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
  if (-not (Test-Path $exe -PathType Leaf)) { return @() }
  $dir = Split-Path -Parent $exe
  try { [void]$roots.Add((Split-Path -Parent $exe)) } catch {}

  $pf   = [Environment]::GetFolderPath('ProgramFiles')
  $pf86 = [Environment]::GetFolderPath('ProgramFilesX86')
  $pd   = [Environment]::GetFolderPath('CommonApplicationData')
  $bases = @($pf,$pf86,$pd) | Where-Object { $_ -and (Test-Path $_ -PathType Container) }
  # 상위 폴더(벤더 폴더)는 드라이브 루트, ProgramFiles/ProgramData, 사용자 폴더 자체면 제외(그 아래 전부가 대상이 됨)
  try { $gp = Split-Path -Parent $dir; if ((Split-Path -Parent $gp) -and $bases -notcontains $gp -and (Split-Path -Parent $gp) -ne (Split-Path -Parent $env:PUBLIC)) { [void]$roots.Add($gp) } } catch {}

  foreach ($b in $bases) {
    $b2 = $b.TrimEnd('\')
    if ($dir.StartsWith($b2, [StringComparison]::OrdinalIgnoreCase)) {
      $rest  = $dir.Substring($b2.Length).TrimStart('\')
      $first = ($rest -split '\\')[0]
      if ($first) {
        [void]$roots.Add( (Join-Path $b2 $first) )
        $cf = Join-Path $b2 'Common Files'
        if (Test-Path $cf -PathType Container) {
          [void]$roots.Add( (Join-Path $cf $first) )
        }
      }
    }
  }

  $vendorTokens = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
  try {
    $vi = (Get-Item -LiteralPath $exe -ErrorAction SilentlyContinue).VersionInfo
    foreach ($t in @($vi.CompanyName, $vi.ProductName, $vi.LegalCopyright)) {
      if ($t) {
        $clean = ($t -replace '[^A-Za-z0-9\.\-\s]', ' ').Trim()
        $parts = $clean -split '\s+'
        if ($parts.Length -ge 1) { [void]$vendorTokens.Add($parts[0]) }
        if ($parts.Length -ge 2) { [void]$vendorTokens.Add(($parts[0] + ' ' + $parts[1])) }
      }
    }
  } catch {}
  try {
    $sig = Get-AuthenticodeSignature -FilePath $exe -ErrorAction SilentlyContinue
    $cn = $sig.SignerCertificate.Subject -replace '.*CN=([^,]+).*', '$1'
    if ($cn) {
      $cnc = ($cn -replace '[^A-Za-z0-9\.\-\s]', ' ').Trim()
      [void]$vendorTokens.Add($cnc)
      $parts = $cnc -split '\s+'
      if ($parts.Length -ge 1) { [void]$vendorTokens.Add($parts[0]) }
      if ($parts.Length -ge 2) { [void]$vendorTokens.Add(($parts[0] + ' ' + $parts[1])) }
    }
  } catch {}
  [void]$vendorTokens.Remove('')   # 라틴 문자가 없는 이름은 빈 단어가 됨

  # ==== Uninstall 레지스트리에서 설치 루트 수집 ====
  function Get-UninstallRootsByVendorTokens([string[]]$tokens) {
    $roots = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
    $paths = @(
      'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
      'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
    )
    foreach ($p in $paths) {
      Get-ItemProperty -Path $p -ErrorAction SilentlyContinue | ForEach-Object {
        $dn = $_.DisplayName; $pub = $_.Publisher; $loc = $_.InstallLocation
        if (-not $loc -or -not (Test-Path $loc -PathType Container)) { return }
        foreach ($t in $tokens) {
          if ([string]::IsNullOrWhiteSpace($t)) { continue }
          if (($dn -like ""*$t*"") -or ($pub -like ""*$t*"")) {
            try { [void]$roots.Add((Resolve-Path $loc).Path) } catch {}
            break
          }
        }
      }
    }
    return @($roots)
  }

  # ==== 서비스에서 벤더 EXE 경로 수집 ====
  function Get-ServiceExeByVendorTokens([string[]]$tokens) {
    $exes = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
    Get-CimInstance Win32_Service -ErrorAction SilentlyContinue | ForEach-Object {
      $p = $_.PathName
      if (-not $p) { return }
      $p = ($p -replace '^""?([^""]+\.exe)""?.*$', '$1')
      if ($p -and (Test-Path $p -PathType Leaf)) {
        foreach ($t in $tokens) {
          if ($p -like ""*$t*"") { try { [void]$exes.Add((Resolve-Path $p).Path) } catch {}; break }
        }
      }
    }
    return @($exes)
  }

  # ==== 작업 스케줄러에서 벤더 EXE 경로 수집 ====
  function Get-TaskExeByVendorTokens([string[]]$tokens) {
    $exes = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
    $txt = schtasks /query /fo LIST /v 2>$null
    foreach ($line in $txt) {
      if ($line -match '^\s*작업 파일:\s*(.+)$' -or $line -match '^\s*Task To Run:\s*(.+)$') {
        $cmd  = $Matches[1]
        $path = ($cmd -replace '^""?([^""]+\.exe)""?.*$', '$1')
        if ($path -and (Test-Path $path -PathType Leaf)) {
          foreach ($t in $tokens) {
            if ($path -like ""*$t*"") { try { [void]$exes.Add((Resolve-Path $path).Path) } catch {}; break }
          }
        }
      }
    }
    return @($exes)
  }

  # 기존 ProgramFiles/ProgramData 탐색
  foreach ($b in $bases) {
    foreach ($tok in $vendorTokens) {
      if (-not $tok) { continue }
      try {
        Get-ChildItem -Path $b -Directory -ErrorAction SilentlyContinue |
          Where-Object { $_.Name -like ""*$tok*"" } |
          ForEach-Object {
            [void]$roots.Add($_.FullName)
            $cf = Join-Path $b 'Common Files'
            if (Test-Path $cf -PathType Container) {
              [void]$roots.Add( (Join-Path $cf $_.Name) )
            }
          }
      } catch {}
    }
  }

  foreach ($tok in $vendorTokens) {
    try {
      $pdVendor = Join-Path $pd $tok
      if (Test-Path $pdVendor -PathType Container) { [void]$roots.Add($pdVendor) }
    } catch {}
  }

  # 보강 소스 병합
  $uninstRoots = Get-UninstallRootsByVendorTokens @($vendorTokens)
  foreach ($r in $uninstRoots) { [void]$roots.Add($r) }

  $svcExes = Get-ServiceExeByVendorTokens @($vendorTokens)
  foreach ($e in $svcExes) { try { [void]$roots.Add((Split-Path -Parent $e)) } catch {} }

  $taskExes = Get-TaskExeByVendorTokens @($vendorTokens)
  foreach ($e in $taskExes) { try { [void]$roots.Add((Split-Path -Parent $e)) } catch {} }

  # 정렬/고유
  return @($roots) | Sort-Object -Unique
}
");
        // Get-VendorRootsAggressive builds a case-insensitive set of folders. It starts with the
        // executable's folder, adds the grandparent unless that is a drive root, a Program Files
        // or ProgramData base, or a folder directly under Users, and adds the first folder below
        // any base plus its Common Files twin. For C:\Program Files\Foo\App\app.exe this adds
        // ...\Foo\App, C:\Program Files\Foo and C:\Program Files\Common Files\Foo. Words from
        // version info and the signer CN ("Foo Bar Inc." gives Foo and Foo Bar) then add matching
        // base and ProgramData folders, uninstall InstallLocations, and service and scheduled-task
        // executable folders.
        sb.Append(Phase("expand"));
        // Inputs are split again on newlines and semicolons, trimmed, deduplicated and
        // environment-expanded, and an existing .txt seed is replaced by its non-blank lines. A
        // folder adds its executables, recursively when $recurseFlag is set. An executable adds
        // related executables plus all executables under its vendor roots in vendor or deep mode,
        // only its related executables in smart mode, and otherwise just itself. Anything else
        // prints __WARN:SKIP. Targets under protected Windows folders are then dropped, and an
        // empty result throws before the apply stage.
        sb.AppendLine(@"
$normInputs = @()
foreach ($x in @($inputPrograms)) { $normInputs += ($x -split ""`r?`n|;"" ) }
$normInputs = $normInputs | % { $_.Trim() } | ? { $_ } | Sort-Object -Unique

$seeds = New-Object System.Collections.Generic.List[string]
foreach ($raw in $normInputs) {
  $p = Normalize-Path $raw
  if (-not $p) { continue }
  if ($p -match '\.txt$' -and (Test-Path $p -PathType Leaf)) {
    $seeds.AddRange( [string[]]@(Read-ListFromTxt $p | ForEach-Object { Normalize-Path $_ }) )
  } else {
    $seeds.Add($p)
  }
}

$targets = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
$vendorRoots = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)

foreach ($p in $seeds) {
  if (Test-Path $p -PathType Container) {
    foreach ($e in (Get-ExeFromDir $p $recurseFlag)) { [void]$targets.Add($e) }
  } elseif (Is-Exe $p) {
    if ($expandMode -in @('vendor','deep')) {
      foreach ($e in (Expand-Related $p $true)) { [void]$targets.Add($e) }
      $vrs = Get-VendorRootsAggressive $p
      foreach ($vr in $vrs) {
        [void]$vendorRoots.Add($vr)
        foreach ($e in (Get-ExeFromDir $vr $true)) { [void]$targets.Add($e) }
      }
    } elseif ($expandMode -eq 'smart') {
      foreach ($e in (Expand-Related $p $recurseFlag)) { [void]$targets.Add($e) }
    } else {
      [void]$targets.Add($p)
    }
  } else {
    Write-Output ""__WARN:SKIP $p""
  }
}

# 시스템 보호 경로 제외 및 정리
$targets = @($targets | Where-Object { -not (Is-SystemProtectedPath $_) }) | Sort-Object -Unique
Write-Output (""__LOG targets="" + $targets.Count)
if ($vendorRoots.Count -gt 0) { Write-Output (""__LOG vendor_roots="" + (@($vendorRoots) -join '; ')) }
if ($targets.Count -eq 0) { throw '대상 EXE를 찾지 못했습니다.' }
");
        // Display names take the form 'RC Sec Block Inbound - <path>'. Cleanup also removes the
        // matching Allow names, and any RC Sec rule whose program filter equals the path, ignoring
        // case. Each target then gets an inbound and an outbound block rule on every profile with
        // edge traversal blocked. A target that has vanished since expansion is warned about and
        // skipped.
        sb.Append(Phase("apply"));
        // The admin check runs only here, after the expand phase, and exits with code 5 before any
        // rule is touched. Rule names carry the exe's full path. For each target, the old rules
        // with the same display name or the same program path are removed first, so a rerun does
        // not duplicate rules.
        sb.AppendLine(@"
$prefix = 'RC Sec'

function Remove-OurRulesFor([string]$exe) {
  foreach($type in @('Block','Allow')){
    foreach($dir in @('Inbound','Outbound')){
      $name = ""$prefix $type $dir - $exe""
      Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
    }
  }
  $rules = Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -like ""$prefix*"" }
  foreach ($r in $rules) {
    try {
      $af = $r | Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue
      if ($af -and $af.Program -and ($af.Program -ieq $exe)) {
        Remove-NetFirewallRule -DisplayName $r.DisplayName -ErrorAction SilentlyContinue
      }
    } catch { }
  }
}

function Ensure-BlockRules([string]$exe) {
  $nameIn  = ""$prefix Block Inbound - $exe""
  $nameOut = ""$prefix Block Outbound - $exe""
  Get-NetFirewallRule -DisplayName $nameIn  -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
  Get-NetFirewallRule -DisplayName $nameOut -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
  New-NetFirewallRule -DisplayName $nameIn  -Direction Inbound  -Action Block -Program $exe -Profile Any -Enabled True -EdgeTraversalPolicy Block | Out-Null
  New-NetFirewallRule -DisplayName $nameOut -Direction Outbound -Action Block -Program $exe -Profile Any -Enabled True -EdgeTraversalPolicy Block | Out-Null
}

if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) {
  Write-Output '__ERR:ADMIN_REQUIRED'
  exit 5
}

foreach ($exe in $targets) {
  if (-not (Test-Path $exe -PathType Leaf)) {
    Write-Output ""[WARN] 경로 없음: $exe""
    continue
  }
  Write-Output ""__APPLY block $exe""
  Remove-OurRulesFor -exe $exe
  Ensure-BlockRules -exe $exe
  Write-Output ""[OK] 차단 규칙 생성: $exe""
}
");
        sb.Append(Phase("done"));
        // The count is the size of $targets, so it includes any target the apply stage skipped as
        // missing.
        sb.AppendLine("Write-Output (\"__DONE blocked=\" + $targets.Count)");

        return sb.ToString();
    }
}
