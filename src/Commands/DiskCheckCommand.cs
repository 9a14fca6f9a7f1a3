using System;
using System.Collections.Generic;

namespace Vallaza.Agent.Service.Commands;

public sealed class DiskCheckCommand : BaseCommand
{
    public override string Name => "disk_check";

    private static readonly IReadOnlyDictionary<string, string> _allowed =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["drive"] = "C",  // 예: C
            ["mode"] = "scan"  // scan | fix
        };

    public override IReadOnlyDictionary<string, string> AllowedArgs => _allowed;

    public override bool SanitizeArgs(Dictionary<string, string> args, out string? error)
    {
        error = null;
        var drive = args.TryGetValue("drive", out var d) ? d : "C";
        if (!IsDriveLetter(drive)) { error = "invalid drive letter: " + drive; return false; }
        // The stored letter is trimmed, stripped of trailing colons and upper-cased because both
        // scripts append the colon themselves; "c:" would be stored as "C".
        args["drive"] = drive.Trim().TrimEnd(':').ToUpperInvariant();

        // Mode defaults to scan and is compared case-insensitively, so "FIX" is stored as "fix".
        var mode = (args.TryGetValue("mode", out var m) ? m : "scan").Trim().ToLowerInvariant();
        if (mode != "scan" && mode != "fix")
        {
            error = "invalid mode: " + mode + " (use scan|fix)";
            return false;
        }
        args["mode"] = mode;
        return true;
    }

    public override string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
    {
        // Markers are wrapped in newlines because they are spliced into the middle of a
        // here-string.
        string Phase(string name) => withPhaseMarkers ? $"\nWrite-Output \"__PHASE:{name}\"\n" : "\n";

        // These indexers throw unless SanitizeArgs has filled both keys first.
        var drive = args["drive"];
        var mode = args["mode"];

        if (mode == "fix")
        {
            // 부팅 예약 CHKDSK. S드라이브 등 락 걸리면 자동으로 '다음 부팅'에 실행됨.
            // chkdsk's yes/no question is answered Y on its input, since no one is there to answer.
            return $@"
$ErrorActionPreference = 'Continue'
{Phase("CHKDSK schedule /f /r")}
'Y' | chkdsk {drive}: /f /r /x
Write-Output 'CHKDSK {drive}: scheduled with /f /r'
";
        }
        else
        {
            // 온라인 스캔(락 가능성 있으면 스킵될 수 있음)
            return $@"
$ErrorActionPreference = 'Continue'
{Phase("CHKDSK /scan")}
chkdsk {drive}: /scan
Write-Output 'CHKDSK {drive}: /scan done'
";
        }
    }
}
