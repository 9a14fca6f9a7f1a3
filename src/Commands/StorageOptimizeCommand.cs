/*
 * Builds a PowerShell script that asks Windows to send ReTrim to the one drive letter given in the
 * drive argument, with optional phase lines around the call.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Vallaza.Agent.Service.Commands;

public sealed class StorageOptimizeCommand : ICommand {
    public string Name => "storage_optimize";
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string> {
            ["drive"] = "Drive letter like C"
        });

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error) {
        error = null;
        // Only presence is checked; the letter itself is not validated, only quoted and escaped
        // when it is embedded.
        if (!args.TryGetValue("drive", out var d) || string.IsNullOrWhiteSpace(d)) {
            error = "drive 파라미터가 필요합니다. (예: C)";
            return false;
        }
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;
        // Colons and spaces are trimmed from both ends, so "C:" and " d: " become C and d.
        string drive = (args["drive"] ?? "C").Trim(':', ' ');
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine(Phase("최적화"));
        // Errors are silenced here, so a bad or absent drive does not stop the script, and the
        // final phase line is still written.
        sb.AppendLine($"Optimize-Volume -DriveLetter '{Regex.Replace(drive, "['\u2018\u2019\u201A\u201B]", "$0$0")}' -ReTrim -Verbose:$false -ErrorAction SilentlyContinue | Out-Null");
        sb.AppendLine(Phase("완료"));
        return sb.ToString();
    }
}
