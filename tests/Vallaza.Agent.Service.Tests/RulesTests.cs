using System.Text.Json;
using System.Threading.Channels;
using Vallaza.Agent.Service.Commands;
using Vallaza.Agent.Service.Infrastructure;
using CommandRegistry = Vallaza.Agent.Service.Infrastructure.CommandRegistry;

namespace Vallaza.Agent.Service.Tests;

/// <summary>Runs a command through CommandRunner and the real PowerShell engine.</summary>
public static class Runs
{
    public static async Task<List<JsonElement>> Of(ICommand cmd, Dictionary<string, string>? args = null)
    {
        var stream = Channel.CreateUnbounded<string>();
        await new CommandRunner(new CommandBus(), new PowerShellRunner()).RunAsync(cmd, args ?? new(), stream.Writer);
        var events = new List<JsonElement>();
        await foreach (var e in stream.Reader.ReadAllAsync()) events.Add(JsonSerializer.Deserialize<JsonElement>(e));
        return events;
    }

    /// <summary>Runs a script of the test's own (a command's fragment, with stand-ins) through CommandRunner.</summary>
    public static Task<List<JsonElement>> OfScript(string script, Dictionary<string, string>? args = null)
        => Of(new ScriptCommand(script), args);

    private sealed class ScriptCommand(string script) : ICommand
    {
        public string Name => "win_repair_basic";
        public IReadOnlyDictionary<string, string> AllowedArgs => new Dictionary<string, string>();
        public bool SanitizeArgs(Dictionary<string, string> args, out string error) { error = ""; return true; }
        public string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers) => script;
    }

    public static IEnumerable<string> Texts(this List<JsonElement> events, string type)
        => events.Where(e => e.GetProperty("type").GetString() == type).Select(e => e.GetProperty("text").GetString()!);

    public static IEnumerable<int> Progresses(this List<JsonElement> events)
        => events.Where(e => e.GetProperty("type").GetString() == "progress").Select(e => e.GetProperty("progress").GetInt32());

    public static JsonElement Done(this List<JsonElement> events) => events.Single(e => e.GetProperty("type").GetString() == "done");
}

public class RulesTests
{
    [Fact]
    public void LegacyArgSanitizer_normalizes_and_refuses()
    {
        var args = new Dictionary<string, string> { ["drive"] = " c: ", ["mode"] = "FIX" };
        Assert.True(LegacyArgSanitizer.TrySanitize("DISK_CHECK", args, out _));
        Assert.Equal(("C", "fix"), (args["drive"], args["mode"]));

        var defaults = new Dictionary<string, string>();
        Assert.True(LegacyArgSanitizer.TrySanitize("storage_optimize", defaults, out _));
        Assert.Equal("C", defaults["drive"]);

        Assert.False(LegacyArgSanitizer.TrySanitize("disk_check", new() { ["mode"] = "deep" }, out var error));
        Assert.Equal("invalid mode: deep (use scan|fix)", error);
        Assert.False(LegacyArgSanitizer.TrySanitize("driver_fix", new() { ["reboot"] = "later" }, out error));
        Assert.Equal("reboot must be auto|never|always", error);
        Assert.False(LegacyArgSanitizer.TrySanitize("", new(), out error));
        Assert.Equal("cmd required", error);
        Assert.Throws<ArgumentNullException>(() => LegacyArgSanitizer.TrySanitize("x", null!, out _));

        var untouched = new Dictionary<string, string> { ["drive"] = "CD" };
        Assert.True(LegacyArgSanitizer.TrySanitize("smb_fix", untouched, out _));
        Assert.Equal("CD", untouched["drive"]);
    }

    [Fact]
    public void ProgressEstimator_adds_skipped_steps_and_only_moves_forward()
    {
        var p = ProgressEstimator.For("WIN_REPAIR_BASIC");
        Assert.Equal(0, p.Step("unknown"));
        Assert.Equal(65, p.Step("dism restorehealth"));
        Assert.Equal(65, p.Step("SFC 1/2"));
        Assert.Equal(99, p.Step("SFC 2/2"));
        Assert.Equal(99, ProgressEstimator.For("not_listed").Step("Processing"));
    }

    [Fact]
    public void Registry_follows_one_alias_hop_and_ignores_case()
    {
        var registry = new CommandRegistry(new ICommand[] { new DiskCheckCommand(), new SmbFixCommand() },
            new Dictionary<string, string> { ["chkdsk"] = "DISK_CHECK", ["old"] = "chkdsk" });
        Assert.True(registry.TryGet("Disk_Check", out var cmd));
        Assert.IsType<DiskCheckCommand>(cmd);
        Assert.True(registry.TryGet("CHKDSK", out cmd));
        Assert.IsType<DiskCheckCommand>(cmd);
        Assert.False(registry.TryGet("old", out _));
        Assert.Throws<ArgumentException>(() => new CommandRegistry(new ICommand[] { new DiskCheckCommand(), new DiskCheckCommand() }));
    }

    [Fact]
    public async Task Runner_reads_each_marker()
    {
        var events = await Runs.OfScript("""
            Write-Output '__PHASE: DISM RestoreHealth'
            Write-Output "__PROG:40:반쯤`n__JSON:{""freed"":3}"
            Write-Host ('__WARN:SKIP ' + $ArgsDict['path'])
            Write-Output '__EC:7'
            Write-Output '__EC:3'
            Write-Warning 'careful'
            Write-Progress -Activity 'copy' -Status 'a.txt' -PercentComplete 20
            Write-Output '[=====      42.6%      ]'
            Write-Output 'plain %TEMP%'
            """, new() { ["path"] = "C:\\x" });

        Assert.Contains(events, e => e.GetProperty("type").GetString() == "phase"
            && e.GetProperty("name").GetString() == "DISM RestoreHealth" && e.GetProperty("progress").GetInt32() == 65);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "progress"
            && e.GetProperty("progress").GetInt32() == 40 && e.GetProperty("text").GetString() == "반쯤");
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "json" && e.GetProperty("data").GetProperty("freed").GetInt32() == 3);
        Assert.Contains("copy a.txt", events.Texts("progress"));
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "progress"
            && e.GetProperty("progress").GetInt32() == 43 && e.GetProperty("text").GetString() == "[=====      42.6%      ]");
        Assert.Equal(new[] { "SKIP C:\\x", "[WARN] careful" }, events.Texts("warn"));
        Assert.Equal(new[] { "plain %TEMP%" }, events.Texts("log"));
        var done = events.Done();
        Assert.Equal(3, done.GetProperty("exitCode").GetInt32());
        Assert.False(done.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Runner_ok_needs_exit_zero_and_no_err_line()
    {
        Assert.True((await Runs.OfScript("Write-Output 'x'; exit 0")).Done().GetProperty("ok").GetBoolean());
        var errLine = await Runs.OfScript("Write-Output '__ERR: 실패'");
        Assert.Equal(new[] { "실패" }, errLine.Texts("error"));
        Assert.Equal(0, errLine.Done().GetProperty("exitCode").GetInt32());
        Assert.False(errLine.Done().GetProperty("ok").GetBoolean());
        var thrown = await Runs.OfScript("throw 'boom'");
        Assert.Equal(1, thrown.Done().GetProperty("exitCode").GetInt32());
        var exited = await Runs.OfScript("Write-Output 'a'; exit 5; Write-Output 'b'");
        Assert.Equal(new[] { "a" }, exited.Texts("log"));
        Assert.Equal(1, exited.Done().GetProperty("exitCode").GetInt32());
    }
}
