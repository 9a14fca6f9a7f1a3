/*
 * Builds a PowerShell script that turns a list of paths into a set of executables and, for each
 * one, removes firewall rules whose display name starts with the "RC Sec" prefix and can then
 * create inbound and outbound allow rules. SanitizeArgs only checks that a programs value is
 * present. BuildScript embeds the arguments as single-quoted literals and appends the script
 * sections in a fixed order: validate, utils, expand, apply, done. Each later section relies on
 * variables and functions defined by earlier ones, so that order must be kept. Lines prefixed
 * __PHASE, __WARN, __LOG, __APPLY, __ERR and __DONE report progress to whatever reads the script's
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands
{
    /// <summary>
    /// Builds a script but runs nothing itself; all file, registry, service and firewall work
    /// happens only when the returned text is executed.
    /// </summary>
    public sealed class SecurityAllowCommand : ICommand
    {
        public string Name => "security_allow";
        public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;
        /// <summary>
        /// Keys are the accepted argument names, and values are human-readable help text; the
        /// values are not parsed or enforced anywhere in this class.
        /// </summary>
        static readonly IReadOnlyDictionary<string, string> _allowedArgs =
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> {
                { "programs",    "semicolon or newline separated absolute paths (folder/exe/.txt list)" },
                { "createAllow", "true|false (default true)" },
                { "expand",      "none|smart|vendor|deep (default smart; deep=vendor alias)" },
                { "recurse",     "true|false (default true)" }
            });

        /// <summary>
        /// Returns false with a message only when programs is missing or blank; createAllow, expand
        /// and recurse are not validated, so unexpected values reach BuildScript unchanged.
        /// </summary>
        public bool SanitizeArgs(Dictionary<string, string> args, out string error)
        {
            error = null;
            // An unknown expand value later behaves like none, and any createAllow value other
            // than true means existing rules are deleted without new allow rules being created.
            if (!args.TryGetValue("programs", out var p) || string.IsNullOrWhiteSpace(p))
            { error = "프로그램 경로를 한 줄에 하나씩 입력하세요."; return false; }
            return true;
        }

        // PowerShell single-quoted literal; every single-quote variant is doubled so the value stays literal.
        static string PsQuote(string s) => "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

        /// <summary>
        /// withPhaseMarkers only decides whether __PHASE lines are emitted between sections; the
        /// rest of the script text is identical either way.
        /// </summary>
        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
        {
            // Local helper returning one Write-Output line, or an empty string so that sb.Append
            // adds nothing when markers are off.
            string Phase(string name)
            {
                if (!withPhaseMarkers) return string.Empty;
                return "Write-Output \"__PHASE: " + name + "\"\n";
            }

            // A missing or null programs value becomes an empty string, giving an empty list that
            // the validate section rejects at run time.
            var programsRaw = args.TryGetValue("programs", out var pr) ? (pr ?? "") : "";
            // Carriage returns are dropped first so CRLF input splits like LF, and spaces and
            // double quotes are then trimmed from each entry. For example, "\"C:\\A\\x.exe\";
            // C:\\B\r\n" becomes the two entries C:\\A\\x.exe and C:\\B.
            var lines = programsRaw.Replace("\r", "").Split(new[] { ';', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim(' ', '"')).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            // Each path goes through PsQuote so quotes inside a path cannot end the PowerShell
            // literal; an empty list yields an empty string and so the array @().
            var paramInputs = string.Join(", ", lines.Select(p => PsQuote(p)));

            // Values are trimmed and lower-cased before quoting, so "TRUE " and "true" behave the
            // same; a missing key falls back to the documented default.
            string createOp   = (args.TryGetValue("createAllow", out var c) ? c : "true").Trim().ToLowerInvariant();
            string expandMode = (args.TryGetValue("expand",      out var e) ? e : "smart").Trim().ToLowerInvariant();
            string recurseStr = (args.TryGetValue("recurse",     out var r) ? r : "true").Trim().ToLowerInvariant();

            var sb = new StringBuilder();

            // ===== validate/params =====
            sb.Append(Phase("validate"));
            // Makes cmdlet errors terminating unless a call passes its own SilentlyContinue, so an
            // unexpected failure stops the script instead of going on to later phases.
            sb.AppendLine("$ErrorActionPreference = 'Stop'");
            // Holds the C#-split paths; the expand section splits them again on newlines and
            // semicolons before use.
            sb.AppendLine($"$inputPrograms = @({paramInputs})");
            // Only the exact normalized string true enables allow creation; values such as yes or
            // 1 leave $doAllow false, so matching rules are only deleted.
            sb.AppendLine($"$doAllow       = @({PsQuote(createOp)}) -contains 'true'");
            sb.AppendLine($"$expandMode    = @({PsQuote(expandMode)})");
            // Same rule as $doAllow: any value other than true turns folder recursion and
            // Expand-Related subfolder scanning off.
            sb.AppendLine($"$recurseFlag   = @({PsQuote(recurseStr)}) -contains 'true'");
            // vendor and deep always recurse, whatever the recurse argument says.
            sb.AppendLine("if ($expandMode -in @('vendor','deep')) { $recurseFlag = $true }");
            // Throwing here ends the script before the admin check or any firewall change.
            sb.AppendLine("if (-not $inputPrograms -or $inputPrograms.Count -eq 0) { throw '입력된 경로가 없습니다.' }");
            sb.AppendLine();

            // ===== utils/functions =====
            sb.Append(Phase("utils"));
            // Normalize-Path trims quotes and expands %VAR% references. Expand-Related adds every
            // exe beside the seed and, with recursion, exes under fixed subfolder names such as
            // bin and x64. Get-VendorRootsAggressive gathers folder roots from the exe's folder
            // and its parent, the first folder under Program Files or ProgramData, and Common
            // Files counterparts. It also adds folders, uninstall InstallLocations, and service or
            // scheduled-task exe folders whose names contain a vendor token. Tokens come from
            // version info and the signer CN with non-alphanumeric characters turned into spaces.
            // For example, "Acme Corp, Inc." yields the tokens Acme and "Acme Corp", and matching
            // uses -like *token*.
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

  $uninstRoots = Get-UninstallRootsByVendorTokens @($vendorTokens)
  foreach ($r in $uninstRoots) { [void]$roots.Add($r) }

  $svcExes = Get-ServiceExeByVendorTokens @($vendorTokens)
  foreach ($e in $svcExes) { try { [void]$roots.Add((Split-Path -Parent $e)) } catch {} }

  $taskExes = Get-TaskExeByVendorTokens @($vendorTokens)
  foreach ($e in $taskExes) { try { [void]$roots.Add((Split-Path -Parent $e)) } catch {} }

  return @($roots) | Sort-Object -Unique
}
");

            // ===== expand/targets =====
            sb.Append(Phase("expand"));
            // A .txt seed that exists is read as one path per line, and each line is normalized. A
            // folder seed adds its exes, recursing as $recurseFlag says. An exe seed follows the
            // mode: vendor or deep adds related exes plus every exe found recursively under each
            // vendor root, smart adds related exes, and any other value adds only that exe.
            // Anything else, including a missing path, prints __WARN:SKIP and continues. The
            // targets are then filtered against System32, SysWOW64 and WinSxS through
            // Resolve-Path, and the script throws if none remain, before any rule is touched.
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

            // ===== apply (RC Sec prefix + allow create ONLY) =====
            sb.Append(Phase("apply"));
            // Rule names carry the exe's full path, so two targets with the same file name in
            // different folders keep their own rules. Remove-OurBlockRulesFor also drops every
            // "RC Sec" rule whose program is this exe, allow rules included. With createAllow other
            // than true, a rerun therefore leaves the exe with no rules of ours at all. Deleting by
            // display name before New-NetFirewallRule keeps reruns from stacking duplicates. The
            // admin check runs after target discovery but before any rule change; without rights
            // the script prints __ERR:ADMIN_REQUIRED and exits with 5.
            sb.AppendLine(@"
$prefix = 'RC Sec'

function Remove-OurBlockRulesFor([string]$exe) {
  $nameIn  = ""$prefix Block Inbound - $exe""
  $nameOut = ""$prefix Block Outbound - $exe""
  Get-NetFirewallRule -DisplayName $nameIn  -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
  Get-NetFirewallRule -DisplayName $nameOut -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue

  # 같은 exe로 묶인 기타 우리 규칙도 제거(방어적)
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

function Ensure-AllowRules([string]$exe) {
  $nameIn  = ""$prefix Allow Inbound - $exe""
  $nameOut = ""$prefix Allow Outbound - $exe""
  Get-NetFirewallRule -DisplayName $nameIn  -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
  Get-NetFirewallRule -DisplayName $nameOut -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
  New-NetFirewallRule -DisplayName $nameIn  -Direction Inbound  -Action Allow -Program $exe -Profile Any -Enabled True -EdgeTraversalPolicy Block | Out-Null
  New-NetFirewallRule -DisplayName $nameOut -Direction Outbound -Action Allow -Program $exe -Profile Any -Enabled True -EdgeTraversalPolicy Block | Out-Null
}

if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator')) {
  Write-Output '__ERR:ADMIN_REQUIRED'
  exit 5
}

foreach ($exe in $targets) {
  Write-Output ""__APPLY allow_remove $exe""
  Remove-OurBlockRulesFor -exe $exe
  if ($doAllow -and (Test-Path $exe -PathType Leaf)) {
    Ensure-AllowRules -exe $exe
    Write-Output ""[OK] 허용 규칙 생성: $exe""
  } else {
    Write-Output ""[OK] 차단 규칙 삭제: $exe""
  }
}
");

            // Reached only if no earlier step threw or exited with the admin error.
            sb.Append(Phase("done"));
            // Reports the number of targets processed, whether each one received allow rules or
            // only had rules removed.
            sb.AppendLine("Write-Output (\"__DONE removed_or_allowed=\" + $targets.Count)");
            // The caller receives the whole script as a single string with newline-separated
            // statements; nothing is escaped beyond the PsQuote literals.
            return sb.ToString();
        }
    }
}
