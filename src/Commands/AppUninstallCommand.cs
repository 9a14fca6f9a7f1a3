/*
 * Builds a PowerShell script that removes installed programs matching the given names or wildcard
 * patterns, covering both registry-listed Win32 entries and Appx/MSIX packages. SanitizeArgs only
 * requires a non-blank programs value. BuildScript splits that value, embeds each name as a quoted
 * literal, and writes four sections: helpers, analysis, removal and cleanup. When markers are
 * enabled, each section is preceded by a phase line. The script reports progress through prefixed
 * output lines such as __APPLY, __WARN, __ERR, __CLEAN, __LOG and __DONE.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Vallaza.Agent.Service.Commands
{
    /// <summary>
    /// 프로그램 추가/제거 항목(Win32/Appx/MSIX) 제거
    /// expand: none | vendor (기본 vendor) — vendor면 Win32 잔여 폴더와 Uninstall 레지스트리 키 정리
    /// force : true | false  (기본 false) — Appx 프로비저닝 패키지 제거, 게시자 레지스트리 키 정리
    /// </summary>
    public sealed class AppUninstallCommand : ICommand
    {
        /// <summary>
        /// The values are human-readable hints for callers and are never applied as defaults.
        /// BuildScript falls back to vendor and false by itself.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> _allowedArgs = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>
            {
                ["programs"] = "semicolon/newline separated display names or wildcard patterns",
                ["expand"] = "none|vendor (default vendor)",
                ["force"] = "true|false (default false)"
            });

        public string Name => "app_uninstall";
        public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

        /// <summary>
        /// Only programs is checked. Any unrecognised expand or force value is accepted here and
        /// simply turns that option off in the script, because the script tests for the exact words
        /// vendor and true.
        /// </summary>
        public bool SanitizeArgs(Dictionary<string, string> args, out string error)
        {
            error = null;
            if (!args.TryGetValue("programs", out var p) || string.IsNullOrWhiteSpace(p))
            {
                error = "제거할 프로그램 이름(들)을 입력하세요.";
                return false;
            }
            return true;
        }

        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers)
        {
            // When markers are off this is an empty string, so the Append calls add nothing. When
            // markers are on, the line has no newline of its own and is ended by the newline that
            // starts each following verbatim block.
            string Phase(string t) => withPhaseMarkers ? $"Write-Output \"__PHASE: {t}\"" : string.Empty;

            // A missing key and a null value both give an empty list, which emits "$targets = @()"
            // and makes the script throw before doing anything else.
            var programs = (args.TryGetValue("programs", out var p) ? p : "") ?? "";
            // The separators are semicolon, newline and tab, while commas and spaces stay part of
            // a name. Carriage returns are dropped first, so CRLF input splits like LF. For
            // example, "Foo; Bar*\r\n\tBaz" becomes Foo, Bar* and Baz.
            var list = programs
                .Replace("\r", "")
                .Split(new[] { ';', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            // Each name becomes a single-quoted PowerShell literal with any inner quote doubled,
            // so O'Brien App becomes 'O''Brien App'. The literals are then joined with commas
            // inside @().
            var argsLiteral = string.Join(", ", list.Select(p => "'" + p.Replace("'", "''") + "'"));

            // The value is trimmed and lowercased before the test, so " Vendor " still enables
            // cleanup. Quotes are doubled so the value cannot end the single-quoted literal it is
            // placed in.
            var expand = (args.TryGetValue("expand", out var e) ? e : "vendor").Trim().ToLowerInvariant().Replace("'", "''");
            // Only text that reads exactly true after trimming and lowercasing enables force.
            // Values such as yes or 1 leave it off.
            var forceMode = (args.TryGetValue("force", out var f) ? f : "false").Trim().ToLowerInvariant().Replace("'", "''");

            var sb = new StringBuilder();
            // With Stop, non-terminating errors become exceptions. The generated helpers therefore
            // wrap risky calls in try/catch or pass SilentlyContinue.
            sb.AppendLine("$ErrorActionPreference = 'Stop'");
            sb.AppendLine($"$targets  = @({argsLiteral})");
            sb.AppendLine($"$expand   = @('{expand}')");
            sb.AppendLine("$doVendor = $expand -contains 'vendor'");
            sb.AppendLine($"$doForce  = @('{forceMode}') -contains 'true'");
            // This check runs ahead of the administrator check and before any registry or package
            // enumeration.
            sb.AppendLine("if (-not $targets -or $targets.Count -eq 0) { throw '제거 대상이 없습니다.' }");
            sb.AppendLine();

            // The helper block first tests for the Administrator role; if it is missing, it prints
            // __ERR:ADMIN_REQUIRED and exits with code 5. Win32 listing also reads the Uninstall
            // keys of each user hive under HKEY_USERS whose name looks like a SID, except
            // S-1-5-18, -19 and -20. Vendor roots are the install folder, its parent, and Program
            // Files or Common Files folders whose name contains the publisher. Is-SafePath adds a
            // separator to each base, so C:\Program Files Extra\x is rejected.
            sb.Append(Phase("준비"));
            // Both sides of a match fold whitespace runs and NBSP-like spaces to one space and are
            // lowercased. A pattern without * is wrapped as *pattern*, so "foo" matches "My Foo
            // App". Win32 entries flagged SystemComponent=1 are never listed. Win32 entries with the
            // same display name collapse to one; store packages stay one per full name. A Win32
            // uninstall prefers QuietUninstallString. MSI commands become /x {GUID} /qn /norestart.
            // An exe path gets /S unless a silent switch is already there. The result is the exit
            // code, 0 when no command exists, or -1 when launch fails. Folder deletion is limited
            // to folders below Program Files, Program Files (x86) or ProgramData, never those
            // folders themselves.
            sb.AppendLine(@"
function _IsAdmin() {
  try { return ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole] 'Administrator') }
  catch { return $false }
}
if (-not (_IsAdmin)) { Write-Output '__ERR:ADMIN_REQUIRED'; exit 5 }

function _Normalize([string]$s) { if ($s) { $s.Trim() } else { $null } }

function _NormName([string]$s) {
  if (-not $s) { return '' }
  ($s -replace '\s+', ' ' -replace '[\u00A0\u1680\u2000-\u200B\u202F\u205F\u3000]', ' ').Trim().ToLowerInvariant()
}

# ============== 목록 수집 ==============
# Win32(Uninstall) + HKU(모든 사용자)
function Get-InstalledApps() {
  $roots = @(
    'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall',
    'HKCU:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall'
  )
  try {
    $userSids = Get-ChildItem Registry::HKEY_USERS | Where-Object {
      $_.Name -match 'S-\d-\d+-(\d+-){1,}\d+$' -and
      $_.Name -notmatch 'S-1-5-18|S-1-5-19|S-1-5-20'
    } | Select-Object -ExpandProperty PSChildName
    foreach ($sid in $userSids) {
      $roots += @(
        ""Registry::HKEY_USERS\$sid\Software\Microsoft\Windows\CurrentVersion\Uninstall"",
        ""Registry::HKEY_USERS\$sid\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall""
      )
    }
  } catch {}

  $apps = @()
  foreach ($root in $roots) {
    try {
      Get-ChildItem -Path $root -ErrorAction SilentlyContinue | ForEach-Object {
        try {
          $o = Get-ItemProperty -Path $_.PSPath -ErrorAction SilentlyContinue
          if (-not $o) { return }
          $name = (_Normalize $o.DisplayName)
          if ([string]::IsNullOrWhiteSpace($name)) { return }
          if ($o.SystemComponent -eq 1 -or $o.SystemComponent -eq '1') { return }

          $ul   = _Normalize $o.UninstallString
          $qul  = _Normalize $o.QuietUninstallString
          $loc  = _Normalize $o.InstallLocation

          $isMsi = ($ul -match 'msiexec\.exe' -or $qul -match 'msiexec\.exe')
          $guid  = $null
          if ($isMsi) {
            if ($ul  -match '\{[0-9A-Fa-f\-]{36}\}') { $guid = $Matches[0] }
            elseif ($qul -match '\{[0-9A-Fa-f\-]{36}\}') { $guid = $Matches[0] }
          }

          [pscustomobject]@{
            Kind='Win32'
            Name=$name
            Publisher=_Normalize $o.Publisher
            Version=_Normalize $o.DisplayVersion
            UninstallString=$ul
            QuietUninstallString=$qul
            InstallLocation=$loc
            DisplayIcon=_Normalize $o.DisplayIcon
            PSPath=$_.PSPath
            IsMsi=$isMsi
            ProductCode=$guid
            PackageFullName=$null
            PackageFamilyName=$null
            PublisherDisplayName=$null
          }
        } catch {}
      }
    } catch {}
  }
  return $apps | Sort-Object Name -Unique
}

# Appx/MSIX(스토어앱)
function Get-AppxList() {
  $list = @()
  try {
    $pkgs = Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue
    foreach ($p in $pkgs) {
      $nm   = _Normalize ($p.Name)
      $pf   = _Normalize ($p.PackageFullName)
      $fam  = _Normalize ($p.PackageFamilyName)
      $pdisp= _Normalize ($p.PublisherDisplayName)
      $ver  = _Normalize ($p.Version.ToString())
      $loc  = _Normalize ($p.InstallLocation)

      if (-not $nm) { $nm = $fam }
      if (-not $nm) { $nm = $pf }
      if (-not $nm) { continue }

      $list += [pscustomobject]@{
        Kind='Appx'
        Name=$nm
        Publisher=''
        Version=$ver
        UninstallString=$null
        QuietUninstallString=$null
        InstallLocation=$loc
        DisplayIcon=$null
        PSPath=$null
        IsMsi=$false
        ProductCode=$null
        PackageFullName=$pf
        PackageFamilyName=$fam
        PublisherDisplayName=$pdisp
      }
    }
  } catch {}
  return $list | Sort-Object Name, PackageFullName -Unique
}

# 벤더 루트 추정(Win32 전용)
function Get-VendorRoots([string]$installLoc, [string]$publisher) {
  $roots = New-Object System.Collections.Generic.HashSet[string] ([StringComparer]::OrdinalIgnoreCase)
  $tryAdd = { param($p) if ($p -and (Test-Path $p -PathType Container)) { [void]$roots.Add((Resolve-Path $p).Path) } }
  & $tryAdd $installLoc
  if ($installLoc) { try { & $tryAdd (Split-Path -Parent $installLoc) } catch {} }
  $pf   = [Environment]::GetFolderPath('ProgramFiles')
  $pf86 = [Environment]::GetFolderPath('ProgramFilesX86')
  foreach ($b in @($pf,$pf86)) {
    if (-not $b) { continue }
    if ($publisher) {
      try {
        Get-ChildItem -Path $b -Directory -ErrorAction SilentlyContinue |
          Where-Object { $_.Name -like ""*$publisher*"" } |
          ForEach-Object { [void]$roots.Add($_.FullName) }
      } catch {}
      $cf = Join-Path $b 'Common Files'
      if (Test-Path $cf -PathType Container) {
        try {
          Get-ChildItem -Path $cf -Directory -ErrorAction SilentlyContinue |
            Where-Object { $_.Name -like ""*$publisher*"" } |
            ForEach-Object { [void]$roots.Add($_.FullName) }
        } catch {}
      }
    }
  }
  return @($roots) | Sort-Object -Unique
}

function Is-SafePath([string]$p) {
  if (-not $p) { return $false }
  $okBases = @(
    [Environment]::GetFolderPath('ProgramFiles'),
    [Environment]::GetFolderPath('ProgramFilesX86'),
    [Environment]::GetFolderPath('CommonApplicationData')
  ) | Where-Object { $_ }
  foreach ($b in $okBases) {
    $b = $b.TrimEnd('\', '/') + [IO.Path]::DirectorySeparatorChar
    if ($p.StartsWith($b, [StringComparison]::OrdinalIgnoreCase) -and $p.Length -gt $b.Length) { return $true }
  }
  return $false
}

# Win32 제거
function Invoke-Uninstall($app) {
  $name = $app.Name
  $code = 0
  $cmd  = $null
  $arg  = $null

  if ($app.QuietUninstallString) { $cmdLine = $app.QuietUninstallString }
  else { $cmdLine = $app.UninstallString }

  if (-not $cmdLine) {
    Write-Output ""__WARN: 제거 명령이 없습니다: $name""
    return 0
  }

  if ($cmdLine -match 'msiexec\.exe') {
    $guid = $app.ProductCode
    if (-not $guid) {
      if ($cmdLine -match '\{[0-9A-Fa-f\-]{36}\}') { $guid = $Matches[0] }
    }
    if ($guid) { $cmd = 'msiexec.exe'; $arg = ""/x $guid /qn /norestart"" }
    else { $cmd = 'msiexec.exe'; $arg = '/x ' + ($cmdLine -replace '.*?msiexec\.exe','') + ' /qn /norestart' }
  }
  elseif ($cmdLine -match '^\s*""?([A-Za-z]:\\[^""]+\.exe)') {
    $exe  = $Matches[1]
    $rest = $cmdLine.Substring($Matches[0].Length).TrimStart('""').Trim()
    if ($rest -notmatch '/S|/silent|/qn|/quiet|/verysilent') { $rest = $rest + ' /S' }
    $cmd = $exe; $arg = $rest
  } else {
    $cmd = $cmdLine; $arg = $null
  }

  try {
    if ($arg) {
      $p = Start-Process -FilePath $cmd -ArgumentList $arg -Wait -PassThru -WindowStyle Hidden -ErrorAction Stop
      $code = $p.ExitCode
    } else {
      $p = Start-Process -FilePath $cmd -Wait -PassThru -WindowStyle Hidden -ErrorAction Stop
      $code = $p.ExitCode
    }
  } catch {
    Write-Output ""__ERR: 제거 실행 실패: $name : $($_.Exception.Message)""
    return -1
  }
  return $code
}

# Appx 제거
function Invoke-AppxUninstall($pkg, [bool]$provisionedAlso) {
  $name = $pkg.Name
  $pf   = $pkg.PackageFullName
  try {
    $t = Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue | Where-Object { $_.PackageFullName -eq $pf }
    if ($t) {
      Write-Output ""__APPLY appx `""$name`""""
      $t | Remove-AppxPackage -AllUsers -ErrorAction Stop
    } else {
      Write-Output ""__WARN: Appx 패키지를 찾지 못했습니다: $name""
    }
  } catch {
    Write-Output ""__ERR: Appx 제거 실패: $name : $($_.Exception.Message)""
    return -1
  }

  if ($provisionedAlso) {
    try {
      Get-AppxProvisionedPackage -Online |
        Where-Object { $_.PackageName -like ""*$name*"" -or $_.DisplayName -like ""*$name*"" } |
        ForEach-Object {
          Write-Output ""__CLEAN provisioned $($_.PackageName)""
          Remove-AppxProvisionedPackage -Online -AllUsers -PackageName $_.PackageName -ErrorAction SilentlyContinue | Out-Null
        }
    } catch {}
  }
  Write-Output ""[OK] Appx 제거 완료: $name""
  return 0
}

# ============== 매칭 ==============
function IsMatchAny($obj, $pattern) {
  $p = _NormName $pattern
  if ($p.IndexOf('*') -lt 0) { $p = ""*$p*"" }
  $cands = @(
    (_NormName $obj.Name),
    (_NormName $obj.PackageFullName),
    (_NormName $obj.PackageFamilyName),
    (_NormName $obj.PublisherDisplayName),
    (_NormName $obj.Publisher)
  ) | Where-Object { $_ }
  foreach ($c in $cands) {
    if ($c -like $p) { return $true }
  }
  return $false
}
");
            // The script throws only when both the Win32 list and the Appx list are empty. A
            // target with no match produces a __WARN line but the run continues. Matches are then
            // deduplicated by Kind and Name, so at this step entries sharing both values collapse
            // to one. With zero matches the script prints __ERR:NO_MATCH and exits with code 2
            // before anything is removed.
            sb.Append(Phase("분석"));
            sb.AppendLine(@"
$appsWin32 = Get-InstalledApps
$appxList  = Get-AppxList

if ((-not $appsWin32 -or $appsWin32.Count -eq 0) -and (-not $appxList -or $appxList.Count -eq 0)) {
  throw '설치된 프로그램 목록을 가져오지 못했습니다.'
}

$matched = @()
foreach ($t in $targets) {
  $m1 = $appsWin32 | Where-Object { IsMatchAny $_ $t }
  $m2 = $appxList  | Where-Object { IsMatchAny $_ $t }
  if ($m1) { $matched += $m1 }
  if ($m2) { $matched += $m2 }
  if (-not $m1 -and -not $m2) { Write-Output ""__WARN: 일치하는 항목 없음: $t"" }
}
$matched = $matched | Sort-Object Kind, Name -Unique
Write-Output (""__LOG matched="" + $matched.Count)

if ($matched.Count -eq 0) { Write-Output ""__ERR:NO_MATCH""; exit 2 }
");
            sb.Append(Phase("제거"));
            sb.AppendLine(@"
foreach ($a in $matched) {
  if ($a.Kind -eq 'Appx') {
    Invoke-AppxUninstall $a ([bool]$doForce) | Where-Object { $_ -isnot [int] }
  } else {
    Write-Output ""__APPLY uninstall `""$($a.Name)`"""" 
    Invoke-Uninstall $a | ForEach-Object { if ($_ -is [int]) { $rc = $_ } else { $_ } }
    if ($rc -eq 0) { Write-Output ""[OK] 제거 시도 완료: $($a.Name)"" }
    else { Write-Output ""__WARN: 종료코드 $rc : $($a.Name)"" }
  }
}
");
            // This section runs only when expand contains vendor, and only for Win32 matches. Each
            // vendor root that passes Is-SafePath is deleted, then the entry's own Uninstall key
            // is removed. With force and a known publisher, every direct subkey of HKLM\SOFTWARE
            // or HKCU\SOFTWARE whose key name contains the publisher text is deleted recursively.
            sb.Append(Phase("정리"));
            sb.AppendLine(@"
# Win32 잔재 정리(Appx는 해당 없음)
if ($doVendor) {
  foreach ($a in $matched | Where-Object { $_.Kind -eq 'Win32' }) {
    $roots = Get-VendorRoots $a.InstallLocation $a.Publisher
    foreach ($r in $roots) {
      if (Is-SafePath $r) {
        try {
          Write-Output ""__CLEAN dir $r""
          Remove-Item -LiteralPath $r -Recurse -Force -ErrorAction SilentlyContinue
        } catch {}
      }
    }
    try {
      $k = $a.PSPath
      if ($k) { Remove-Item -LiteralPath $k -Recurse -Force -ErrorAction SilentlyContinue }
    } catch {}
    if ($doForce -and $a.Publisher) {
      foreach ($base in @('HKLM:\SOFTWARE','HKCU:\SOFTWARE')) {
        try {
          Get-ChildItem -Path $base -ErrorAction SilentlyContinue |
            Where-Object { $_.Name -like ""*$($a.Publisher)*"" } |
            ForEach-Object {
              Write-Output ""__CLEAN reg $($_.PSPath)""
              Remove-Item -LiteralPath $_.PSPath -Recurse -Force -ErrorAction SilentlyContinue
            }
        } catch {}
      }
    }
  }
}
");

            // The count is the number of matched entries, not of successful removals, and it is
            // printed even when individual uninstalls failed.
            sb.AppendLine("Write-Output (\"__DONE uninstalled=\" + $matched.Count)");
            return sb.ToString();
        }
    }
}
