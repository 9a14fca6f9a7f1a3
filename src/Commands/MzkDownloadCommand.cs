/*
 * Builds a fixed PowerShell script, ignoring args and the phase-marker flag. The script clears
 * earlier downloads of a tool from the user's Downloads folder and then opens its download page in
 * the default browser. It locates Downloads, deletes matching ZIP files, removes the tool's
 * folders, and reports each step as an output line, ending with DONE.
 */
using System;
using System.Collections.Generic;

namespace Vallaza.Agent.Service.Commands;

public sealed class MzkDownloadCommand : ICommand
{
    public string Name => "mzk_download";
    public string Description => "Downloads\\mzk 제거 후 MZK 사이트 열기";
    public IReadOnlyDictionary<string, string> AllowedArgs => new Dictionary<string, string>();

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error)
    {
        error = null;
        return true;
    }

    /// <summary>
    /// withPhaseMarkers is ignored, so this command's output never carries __PHASE lines.
    /// </summary>
    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
        => BuildMzkDownloadScript();

    private static string BuildMzkDownloadScript()
    {
        // Downloads is read from a per-user User Shell Folders registry value with its environment
        // variables expanded, falling back to Downloads under the profile if that read throws.
        // Each matching ZIP gets up to 8 delete attempts 300 ms apart before a failure line, while
        // each folder gets a single attempt.
        return @"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

Write-Output 'MZK_DOWNLOAD v2 — ZIP/폴더 정리 후 공식 페이지 오픈'

# ── Downloads 경로(사용자가 이동해둔 경우까지 커버)
try {
  $dl = (Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders').'{374DE290-123F-4565-9164-39C4925E467B}'
  $Downloads = [Environment]::ExpandEnvironmentVariables($dl)
} catch {
  $Downloads = Join-Path $env:USERPROFILE 'Downloads'
}
Write-Output ('Downloads: {0}' -f $Downloads)

# ── 1) mzk/malwarezero/malzero 들어간 ZIP 전부 삭제 (잠금 대비 재시도)
$patterns = @('*mzk*.zip','*malwarezero*.zip','*malzero*.zip')
Get-ChildItem -Path (Join-Path $Downloads '*') -File -Include $patterns -ErrorAction SilentlyContinue |
  ForEach-Object {
    $ok = $false
    for ($i=0; $i -lt 8 -and -not $ok; $i++) {
      try {
        Remove-Item -LiteralPath $_.FullName -Force -ErrorAction Stop
        Write-Output ('ZIP 삭제: {0}' -f $_.Name)
        $ok = $true
      } catch { Start-Sleep -Milliseconds 300 }
    }
    if (-not $ok) { Write-Output ('ZIP 삭제 실패(잠금 추정): {0}' -f $_.Name) }
  }

# ── 2) 예전/새 폴더 구조까지 싹 정리
foreach ($p in @(
  (Join-Path $Downloads 'MalwareZero\malzero'),
  (Join-Path $Downloads 'MalwareZero'),
  (Join-Path $Downloads 'mzk')
)) {
  if (Test-Path $p) {
    try {
      Remove-Item -LiteralPath $p -Recurse -Force -ErrorAction Stop
      Write-Output ('폴더 삭제: {0}' -f $p)
    } catch {
      Write-Output ('폴더 삭제 실패: {0} — {1}' -f $p, $_.Exception.Message)
    }
  }
}

# ── 3) 공식 다운로드 페이지 열기
Start-Process 'https://malzero.xyz/download'
Write-Output 'DONE'";
    }

}
