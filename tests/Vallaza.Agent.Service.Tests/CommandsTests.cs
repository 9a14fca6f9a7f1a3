using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Vallaza.Agent.Service.Commands;
using Vallaza.Agent.Service.Infrastructure;
using CommandRegistry = Vallaza.Agent.Service.Infrastructure.CommandRegistry;

namespace Vallaza.Agent.Service.Tests;

/// <summary>One test per command, taken from the program's own registry: its SanitizeArgs rule and what BuildScript makes of the arguments, or its run here.</summary>
public class CommandsTests
{
    private static readonly CommandRegistry Registry = new ServiceCollection().AddAgentCore().BuildServiceProvider().GetRequiredService<CommandRegistry>();

    private static ICommand Command(string name)
    {
        Assert.True(Registry.TryGet(name, out var cmd), name);
        return cmd;
    }

    private static void InOrder(string script, string first, string then)
    {
        Assert.Contains(first, script);
        Assert.Contains(then, script);
        Assert.True(script.IndexOf(first) < script.IndexOf(then), first + " < " + then);
    }

    private static string Script(ICommand cmd, Dictionary<string, string> args)
    {
        Assert.True(cmd.SanitizeArgs(args, out var error), error);
        return cmd.BuildScript(args, withPhaseMarkers: true);
    }

    private static string Refusal(ICommand cmd, Dictionary<string, string> args)
    {
        Assert.False(cmd.SanitizeArgs(args, out var error));
        return error;
    }

    private static IEnumerable<(string Name, int Progress)> Phases(List<JsonElement> events)
        => events.Where(e => e.GetProperty("type").GetString() == "phase")
                 .Select(e => (e.GetProperty("name").GetString()!, e.GetProperty("progress").GetInt32()));

    [Fact]
    public void App_uninstall_needs_programs_and_quotes_each_pattern()
    {
        Assert.Equal("제거할 프로그램 이름(들)을 입력하세요.", Refusal(Command("app_uninstall"), new() { ["programs"] = "  " }));
        var s = Script(Command("app_uninstall"), new() { ["programs"] = "Foo; O'Neil\r\n*Baz*", ["force"] = " TRUE " });
        Assert.Contains("$targets  = @('Foo', 'O''Neil', '*Baz*')", s);
        Assert.Contains("$expand   = @('vendor')", s);
        Assert.Contains("$doForce  = @('true') -contains 'true'", s);
    }

    [Fact]
    public void Cleanup_components_takes_true_false_and_builds_dism_options()
    {
        Assert.Equal("resetbase 값은 true/false 여야 합니다.", Refusal(Command("cleanup_components"), new() { ["resetbase"] = "yes" }));
        var s = Script(Command("cleanup_components"), new() { ["resetbase"] = "TRUE" });
        Assert.Contains("/online /cleanup-image /startcomponentcleanup /NoRestart /ResetBase", s);
    }

    [Fact]
    public async Task Cleanup_delivery_runs_to_stopping_the_service()
    {
        var events = await Runs.Of(Command("cleanup_delivery"));
        Assert.Equal(("Delivery Optimization 중지", 20), Phases(events).First());
        Assert.Equal(1, events.Done().GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public void Cleanup_temp_drops_unknown_args_and_clamps_limits()
    {
        var args = new Dictionary<string, string> { ["limitMB"] = "500", ["maxSeconds"] = "-5", ["path"] = "/" };
        var s = Script(Command("cleanup_temp"), args);
        Assert.False(args.ContainsKey("path"));
        Assert.Contains("$LimitBytes = 500 * 1MB", s);
        Assert.Contains("$MaxSeconds = 0", s);
    }

    [Fact]
    public void Cleanup_windowsold_checks_admin_before_taking_ownership()
    {
        var s = Script(Command("cleanup_windowsold"), new());
        InOrder(s, "exit 5", "__PHASE: 권한 획득/삭제");
        InOrder(s, "takeown /f \"$dir\"", "Remove-Item -LiteralPath $dir");
    }

    [Fact]
    public void Cleanup_wu_cache_marks_each_estimated_step()
    {
        var s = Script(Command("cleanup_wu_cache"), new());
        foreach (var step in new[] { "서비스 중지(WU/BITS/CRYPT)", "캐시 삭제", "서비스 시작" })
            Assert.Contains($"__PHASE: {step}", s);
        Assert.Contains("SoftwareDistribution\\\\*", s);
    }

    [Fact]
    public void Discord_reinstall_fills_defaults_and_checks_numbers()
    {
        Assert.Equal("retries must be int", Refusal(Command("discord_reinstall"), new() { ["retries"] = "x" }));
        Assert.Equal("file must be a file name", Refusal(Command("discord_reinstall"), new() { ["file"] = "..\\DiscordSetup.exe" }));
        var args = new Dictionary<string, string> { ["file"] = "a'b’c.exe" };
        var s = Script(Command("discord_reinstall"), args);
        Assert.Equal("10485760", args["min_size"]);
        Assert.Contains("$SetupName = 'a''b’’c.exe'", s);
    }

    [Fact]
    public void Disk_check_normalizes_drive_and_schedules_fix()
    {
        var s = Script(Command("disk_check"), new() { ["drive"] = " e: ", ["mode"] = "FIX" });
        Assert.Contains("chkdsk E: /f /r /x", s);
        Assert.Contains("__PHASE:CHKDSK schedule /f /r", s);
    }

    [Fact]
    public async Task Driver_scan_runs_to_pnputil()
    {
        var events = await Runs.Of(Command("driver_scan"));
        Assert.Equal(new[] { ("장치 스캔", 99) }, Phases(events));
        Assert.Equal(1, events.Done().GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public void Mzk_download_clears_old_zips_and_opens_the_download_page()
    {
        var s = Script(Command("mzk_download"), new());
        Assert.Contains("@('*mzk*.zip','*malwarezero*.zip','*malzero*.zip')", s);
        InOrder(s, "Remove-Item -LiteralPath $p -Recurse", "Start-Process");
    }

    [Fact]
    public void Security_allow_splits_paths_and_reads_options()
    {
        Assert.Equal("프로그램 경로를 한 줄에 하나씩 입력하세요.", Refusal(Command("security_allow"), new() { ["programs"] = "" }));
        var s = Script(Command("security_allow"), new() { ["programs"] = "\"C:\\A\\a.exe\";\r\n\"C:\\B\"", ["createAllow"] = "No" });
        Assert.Contains("$inputPrograms = @('C:\\A\\a.exe', 'C:\\B')", s);
        Assert.Contains("$doAllow       = @('no') -contains 'true'", s);
    }

    [Fact]
    public void Security_block_escapes_quotes_and_forces_recursion_for_vendor()
    {
        Assert.Equal("프로그램 경로를 한 줄에 하나씩 입력하세요.", Refusal(Command("security_block"), new()));
        var s = Script(Command("security_block"), new() { ["programs"] = "C:\\it’s\\x.exe", ["expand"] = " DEEP ", ["recurse"] = "false" });
        Assert.Contains("$inputPrograms = @('C:\\it’’s\\x.exe')", s);
        Assert.Contains("$expandMode    = @('deep')", s);
        Assert.Contains("if ($expandMode -in @('vendor','deep')) { $recurseFlag = $true }", s);
    }

    [Fact]
    public void Smb_fix_enables_smb2_and_sharing_rules_after_admin_check()
    {
        var s = Script(Command("smb_fix"), new());
        InOrder(s, "exit 5", "Set-SmbServerConfiguration -EnableSMB2Protocol $true");
        Assert.Contains("-Group \"@FirewallAPI.dll,-28502\" -Enabled True", s);
    }

    [Fact]
    public void Storage_optimize_retrims_the_drive()
    {
        Assert.Contains("Optimize-Volume -DriveLetter 'd' -ReTrim", Script(Command("storage_optimize"), new() { ["drive"] = " d: " }));
    }

    [Fact]
    public async Task Storage_trim_all_runs_to_listing_volumes()
    {
        var events = await Runs.Of(Command("storage_trim_all"));
        Assert.Equal(new[] { ("고정 드라이브 ReTrim", 99) }, Phases(events));
        Assert.DoesNotContain(events.Texts("log"), t => t.StartsWith("ReTrim"));
    }

    [Fact]
    public async Task Store_cache_reset_runs_to_starting_wsreset()
    {
        var events = await Runs.Of(Command("store_cache_reset"));
        Assert.Equal(new[] { ("실행", 99) }, Phases(events));
        Assert.False(events.Done().GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Sysinfo_report_stops_before_saving_without_the_registry()
    {
        var events = await Runs.Of(Command("sysinfo_report"));
        Assert.Equal(new[] { ("시스템 정보 수집", 99) }, Phases(events));
        Assert.DoesNotContain(events.Texts("log"), t => t.StartsWith("saved:"));
        Assert.Equal(1, events.Done().GetProperty("exitCode").GetInt32());
    }

    private const string MoreOptionsKey = @"HKCU:\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";

    [Fact]
    public void Win11_hide_moreoptions_writes_the_empty_default_value()
    {
        var s = Script(Command("win11_hide_moreoptions"), new());
        Assert.Contains($"New-ItemProperty -Path '{MoreOptionsKey}' -Name '(default)' -Value ''", s);
        Assert.Contains("Start-Process explorer.exe", s);
    }

    [Fact]
    public void Win11_show_moreoptions_removes_the_key()
    {
        var s = Script(Command("win11_show_moreoptions"), new());
        Assert.Contains($"Remove-Item -Path '{MoreOptionsKey}' -Recurse", s);
        Assert.Contains("__PHASE: restart-explorer", s);
    }

    [Fact]
    public void Win_repair_basic_takes_true_false()
    {
        Assert.Equal("scanhealth 값은 true/false 여야 합니다.", Refusal(Command("win_repair_basic"), new() { ["scanhealth"] = "1" }));
        var args = new Dictionary<string, string> { ["wu_reset"] = "TRUE" };
        Script(Command("win_repair_basic"), args);
        Assert.Equal(("true", "true"), (args["wu_reset"], args["scanhealth"]));
    }

    [Fact]
    public void Wu_reset_marks_each_estimated_step()
    {
        var s = Script(Command("wu_reset"), new());
        foreach (var step in new[] { "서비스 중지", "캐시 삭제", "서비스 시작" })
            Assert.Contains($"__PHASE: {step}", s);
        Assert.Contains("catroot2", s);
    }
}
