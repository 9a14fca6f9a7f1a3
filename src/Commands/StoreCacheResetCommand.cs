/*
 * Builds a PowerShell script that runs wsreset.exe in a hidden window and waits for it to finish,
 * between two optional phase lines.
 */
using System.Collections.ObjectModel;
using System.Text;
namespace Vallaza.Agent.Service.Commands;

public sealed class StoreCacheResetCommand : ICommand {
    public string Name => "store_cache_reset";
    private static readonly IReadOnlyDictionary<string, string> _allowedArgs =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    public IReadOnlyDictionary<string, string> AllowedArgs => _allowedArgs;

    public bool SanitizeArgs(Dictionary<string, string> args, out string? error) {
        error = null;
        return true;
    }

    public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) {
        string Phase(string n) => withPhaseMarkers ? $"Write-Output \"__PHASE: {n}\"" : string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine(Phase("실행"));
        // -Wait holds the final phase line until the process exits; a failure to start is not
        // raised, so the script still completes.
        sb.AppendLine("Start-Process -FilePath 'wsreset.exe' -Wait -WindowStyle Hidden -ErrorAction SilentlyContinue");
        sb.AppendLine(Phase("완료"));
        return sb.ToString();
    }
}
