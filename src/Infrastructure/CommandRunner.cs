using System.Globalization;
using System.Management.Automation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Vallaza.Agent.Service.Commands;

namespace Vallaza.Agent.Service.Infrastructure;

/// <summary>
/// The "Executor" the scripts' comments speak of: runs one command's script in PowerShell and
/// writes its markers and streams as JSON events into the run's CommandBus stream.
/// </summary>
public sealed class CommandRunner
{
    private readonly CommandBus _bus;
    private readonly PowerShellRunner _ps;

    public CommandRunner(CommandBus bus, PowerShellRunner ps)
    {
        _bus = bus;
        _ps = ps;
    }

    /// <summary>Opens the run's stream, starts the run in the background and returns its id.</summary>
    public string Start(ICommand cmd, Dictionary<string, string> args)
    {
        var runId = Guid.NewGuid().ToString("N");
        var stream = _bus.CreateStream(runId);
        _ = Task.Run(() => RunAsync(cmd, args, stream.Writer));
        return runId;
    }

    public async Task RunAsync(ICommand cmd, Dictionary<string, string> args, ChannelWriter<string> events, CancellationToken ct = default)
    {
        var estimator = ProgressEstimator.For(cmd.Name);
        int? markedExit = null;
        var failed = false;
        int exitCode;

        void Emit(object e) => events.TryWrite(JsonSerializer.Serialize(e));

        Task OnLine(object o)
        {
            foreach (var raw in (o?.ToString() ?? "").Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("__PHASE:"))
                {
                    var name = line["__PHASE:".Length..].Trim();
                    Emit(new { type = "phase", name, progress = estimator.Step(name) });
                }
                else if (line.StartsWith("__PROG:") && line.Split(':', 3) is [_, var pct, var text] && int.TryParse(pct, out var p))
                    Emit(new { type = "progress", progress = p, text });
                else if (line.StartsWith("__EC:") && int.TryParse(line["__EC:".Length..].Trim(), out var ec))
                    markedExit = ec;
                else if (line.StartsWith("__JSON:"))
                    Emit(new { type = "json", data = ParseJson(line["__JSON:".Length..]) });
                else if (line.StartsWith("__ERR"))
                {
                    failed = true;
                    Emit(new { type = "error", text = MarkerText(line, "__ERR") });
                }
                else if (line.StartsWith("__WARN"))
                    Emit(new { type = "warn", text = MarkerText(line, "__WARN") });
                else if (Percent.Match(line) is { Success: true } m)
                    Emit(new { type = "progress", progress = (int)Math.Round(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)), text = line });
                else
                    Emit(new { type = "log", text = line });
            }
            return Task.CompletedTask;
        }

        try
        {
            var script = cmd.BuildScript(args, withPhaseMarkers: true);
            exitCode = await _ps.RunAsync(script, args, ct,
                onLog: OnLine,
                onProgress: r =>
                {
                    Emit(new { type = "progress", progress = r.PercentComplete is >= 0 and <= 100 ? r.PercentComplete : 0,
                               text = string.IsNullOrWhiteSpace(r.StatusDescription) ? r.Activity : r.Activity + " " + r.StatusDescription });
                    return Task.CompletedTask;
                },
                onInfo: OnLine,
                onVerbose: OnLine,
                onWarning: w => { Emit(new { type = "warn", text = w.ToString() }); return Task.CompletedTask; },
                onError: e => { Emit(new { type = "error", text = e.ToString() }); return Task.CompletedTask; });
        }
        catch (Exception ex)
        {
            failed = true;
            exitCode = 1;
            Emit(new { type = "error", text = ex.Message });
        }

        exitCode = markedExit ?? exitCode;
        Emit(new { type = "done", exitCode, ok = exitCode == 0 && !failed, progress = 100 });
        events.TryComplete();
    }

    /// <summary>A number directly followed by %, as in "42%" or DISM's "[==== 10.0% ====]".</summary>
    private static readonly Regex Percent = new(@"(\d+(?:\.\d+)?)%");

    private static string MarkerText(string line, string marker) => line[marker.Length..].TrimStart(':', ' ');

    private static object ParseJson(string json)
    {
        try { return JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { return json; }
    }
}
