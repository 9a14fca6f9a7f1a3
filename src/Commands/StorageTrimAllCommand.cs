/*
 * Builds a PowerShell script that sends ReTrim to each fixed volume that has a drive letter and
 * prints one result line per volume, such as "ReTrim C: OK".
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Vallaza.Agent.Service.Commands;

public sealed class StorageTrimAllCommand : ICommand {
    public string Name => "storage_trim_all";

    private static readonly IReadOnlyDictionary<string,string> _allowedArgs =
        new ReadOnlyDictionary<string,string>(new Dictionary<string,string>());

    public IReadOnlyDictionary<string,string> AllowedArgs => _allowedArgs;
    public bool SanitizeArgs(Dictionary<string,string> args, out string? error) {
        error = null;
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) {
        // No newline is added here because each marker goes through AppendLine; with markers off
        // this yields a blank line.
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine(Phase("고정 드라이브 ReTrim"));
        // TrimStart drops the verbatim string's leading newline; volumes without a letter are
        // skipped, and if Get-Volume fails the loop runs zero times and prints no result lines.
        sb.AppendLine(@"
$vols = Get-Volume -ErrorAction SilentlyContinue | Where-Object { $_.DriveType -eq 'Fixed' -and $_.DriveLetter }
foreach ($v in $vols) {
  try {
    Optimize-Volume -DriveLetter $v.DriveLetter -ReTrim -Verbose:$false -ErrorAction SilentlyContinue | Out-Null
    Write-Output (""ReTrim "" + $v.DriveLetter + "": OK"")
  } catch {
    Write-Output (""ReTrim "" + $v.DriveLetter + "": FAIL"")
  }
}".TrimStart());
        sb.AppendLine(Phase("완료"));
        return sb.ToString();
    }
}
