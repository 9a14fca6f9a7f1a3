/*
 * Builds a PowerShell script, taking no arguments, that runs pnputil to rescan devices for
 * hardware changes and prints the tool's output as one block.
 */
using System.Text;
using System.Collections.ObjectModel;

namespace Vallaza.Agent.Service.Commands;

public sealed class DriverScanCommand : ICommand
{
    public string Name => "driver_scan";
    private static readonly IReadOnlyDictionary<string,string> _allowedArgs =
        new ReadOnlyDictionary<string,string>(new Dictionary<string,string>());
    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error)
    {
        error = null;
        return true; // 인자 없음
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers = true)
    {
        // Each marker, or an empty string when markers are off, is added with AppendLine, so it
        // lands on its own line before and after the scan.
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine(Phase("장치 스캔"));
        sb.AppendLine("pnputil /scan-devices | Out-String | Write-Output");
        sb.AppendLine(Phase("완료"));
        return sb.ToString();
    }
}
