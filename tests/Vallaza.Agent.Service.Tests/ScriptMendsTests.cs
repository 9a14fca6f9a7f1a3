using Vallaza.Agent.Service.Commands;

namespace Vallaza.Agent.Service.Tests;

/// <summary>
/// The mended slips in the command scripts, each run here in the PowerShell engine: the part of the
/// script that holds it, with small stand-ins for the Windows programs it calls.
/// </summary>
public class ScriptMendsTests
{
    private static string Between(string script, string from, string to)
    {
        var i = script.IndexOf(from, StringComparison.Ordinal);
        Assert.True(i >= 0, from);
        var j = script.IndexOf(to, i, StringComparison.Ordinal);
        Assert.True(j > i, to);
        return script[i..j];
    }

    private static string Quote(string path) => "'" + path.Replace("'", "''") + "'";

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vallaza-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A folder for PATH with a `cmd.exe` that prints a line twice, one to stderr, and `__EC:3`.</summary>
    private static string FakeCmdPath()
    {
        var dir = TempDir();
        var cmd = Path.Combine(dir, "cmd.exe");
        File.WriteAllText(cmd, "#!/bin/sh\necho 'scan 10%'\necho 'scan 10%'\necho oops >&2\necho __EC:3\n");
        File.SetUnixFileMode(cmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return $"$env:PATH = {Quote(dir)} + [IO.Path]::PathSeparator + $env:PATH\n";
    }

    [Fact]
    public async Task Win_repair_basic_formats_its_lines_and_keeps_the_exit_code()
    {
        var script = new WinRepairBasicCommand().BuildScript(new(), withPhaseMarkers: true);
        var logs = TempDir();
        var events = await Runs.OfScript(FakeCmdPath()
            + Between(script, "function _Phase", "# 관리자 권한 확인")
            + $"$base = {Quote(logs)}\n$Summary = @()\n"
            + Between(script, "# 1) SFC", "# 2) DISM")
            + script[script.IndexOf("# 4) 최종 요약")..]);

        var sfcLog = Path.Combine(logs, "sfc_scannow.log");
        Assert.Contains(events.Texts("log"), t => t.EndsWith($"] SFC /SCANNOW ⇒ ExitCode=3 | Log={sfcLog}"));
        Assert.Contains($" - SFC: ExitCode=3 Log={sfcLog}", events.Texts("log"));
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "phase" && e.GetProperty("name").GetString() == "END_SFC /SCANNOW");
        Assert.Equal(3, events.Done().GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public async Task Cleanup_components_reads_dism_on_its_own_thread_and_keeps_the_exit_code()
    {
        var script = new CleanupComponentsCommand().BuildScript(new(), withPhaseMarkers: true);
        var logs = TempDir();
        var events = await Runs.OfScript(FakeCmdPath()
            + Between(script, "function _Phase", "# ===== 실행 =====")
            + $"$base = {Quote(logs)}\n"
            + script[script.IndexOf("_Phase('DISM_STARTCOMPONENTCLEANUP')")..]);

        var lines = events.Texts("log").ToList();
        Assert.Single(lines, "scan 10%");
        Assert.Contains("[ERR] oops", lines);
        Assert.Contains(" - ExitCode = 3", lines);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "phase" && e.GetProperty("name").GetString()!.StartsWith("BEGIN_"));
        Assert.Equal(3, events.Done().GetProperty("exitCode").GetInt32());
        var log = File.ReadAllText(Path.Combine(logs, "dism_startcomponentcleanup.log"));
        Assert.Equal(2, log.Split("scan 10%").Length - 1);
        Assert.Contains("===== STDERR =====", log);
    }

    [Fact]
    public async Task Cleanup_windowsold_passes_the_grant_as_one_argument()
    {
        var drive = TempDir();
        var windowsOld = Path.Combine(drive, "Windows.old");
        Directory.CreateDirectory(windowsOld);
        var script = new CleanupWindowsOldCommand().BuildScript(new(), withPhaseMarkers: true);
        var events = await Runs.OfScript(
            "function takeown { }\nfunction icacls { Write-Host ('icacls ' + ($args -join '|')) }\n"
            + $"$env:SystemDrive = {Quote(drive)}\n"
            + string.Join("\n", script.Split('\n').Where(l => !l.Contains("IsInRole"))));

        Assert.Contains($"icacls {drive}\\\\Windows.old|/grant|*S-1-5-32-544:(OI)(CI)F|/t|/q", events.Texts("log"));
        Assert.False(Directory.Exists(windowsOld));
    }

    [Theory]
    [InlineData(typeof(SecurityAllowCommand))]
    [InlineData(typeof(SecurityBlockCommand))]
    public async Task Security_scripts_read_services_and_txt_lists(Type command)
    {
        var dir = TempDir();
        var exes = new[] { "a.exe", "b.exe" }.Select(n => Path.Combine(dir, n)).ToArray();
        foreach (var exe in exes) File.WriteAllText(exe, "");
        var cmd = (ICommand)Activator.CreateInstance(command)!;

        var script = cmd.BuildScript(new() { ["programs"] = "x", ["expand"] = "none" }, withPhaseMarkers: true);
        var events = await Runs.OfScript(
            $"function Get-CimInstance([string]$ClassName) {{ [pscustomobject]@{{ PathName = '\"{exes[0]}\" -k svc' }} }}\n"
            + Between(script, "  function Get-ServiceExeByVendorTokens", "  function Get-TaskExeByVendorTokens")
            + "Get-ServiceExeByVendorTokens @('a.exe')");
        Assert.Equal(new[] { exes[0] }, events.Texts("log"));

        foreach (var listed in new[] { exes[0], string.Join("\n", exes) })
        {
            var list = Path.Combine(dir, "list.txt");
            File.WriteAllText(list, listed);
            cmd = (ICommand)Activator.CreateInstance(command)!;
            events = await Runs.Of(cmd, new() { ["programs"] = list, ["expand"] = "none" });
            Assert.Contains($"__LOG targets={listed.Split('\n').Length}", events.Texts("log"));
        }
    }

    [Fact]
    public async Task Discord_reinstall_reports_the_download_truthfully()
    {
        var home = TempDir();
        var args = new Dictionary<string, string> { ["retries"] = "1", ["retry_delay_ms"] = "0", ["min_size"] = "10" };
        new DiscordReinstallCommand().SanitizeArgs(args, out _);
        var script = new DiscordReinstallCommand().BuildScript(args, withPhaseMarkers: true);
        var download = script[..script.IndexOf("# ===== 경로 =====")]
            + $"$env:LOCALAPPDATA = {Quote(home)}\n$SetupPath = {Quote(Path.Combine(home, "DiscordSetup.exe"))}\n"
            + Between(script, "$urls = ", "Write-Output \"__PHASE:설치\"");

        var failed = await Runs.OfScript("function Invoke-WebRequest { }\n" + download);
        Assert.Contains(failed.Texts("log"), t => t.StartsWith("다운로드: "));
        Assert.Contains(failed.Texts("error"), t => t.Contains("다운로드 실패"));
        Assert.DoesNotContain(failed.Texts("log"), t => t.StartsWith("다운로드 성공"));

        var fetched = await Runs.OfScript("function Invoke-WebRequest($Uri, $OutFile) { Set-Content -Path $OutFile -Value ('x' * 20) }\n" + download);
        Assert.Contains("100%", fetched.Texts("log"));
        Assert.Contains(fetched.Texts("log"), t => t.StartsWith("다운로드 성공"));
    }

    private static string AppUninstallFunctions()
    {
        var script = new AppUninstallCommand().BuildScript(new() { ["programs"] = "x" }, withPhaseMarkers: true);
        return Between(script, "function _Normalize", "Write-Output \"__PHASE: 분석\"")
;
    }

    [Fact]
    public async Task App_uninstall_matches_every_name_of_an_entry()
    {
        var events = await Runs.OfScript(AppUninstallFunctions() + """
            $app = [pscustomobject]@{ Name = 'Foo App'; PackageFullName = 'Vendor.Tool_1.0'; Publisher = 'Acme Corp' }
            Write-Output ('match ' + (IsMatchAny $app '*app') + ' ' + (IsMatchAny $app 'acme') + ' ' + (IsMatchAny $app 'vendor.tool*') + ' ' + (IsMatchAny $app 'other'))
            """);
        Assert.Contains("match True True True False", events.Texts("log"));
    }

    [Fact]
    public async Task App_uninstall_reports_each_entry_and_passes_the_rest_of_a_quoted_command()
    {
        var script = new AppUninstallCommand().BuildScript(new() { ["programs"] = "x" }, withPhaseMarkers: true);
        var events = await Runs.OfScript(AppUninstallFunctions() + """
            function Start-Process {
              [CmdletBinding()] param($FilePath, $ArgumentList, [switch]$Wait, [switch]$PassThru, $WindowStyle)
              if ($FilePath -like '*missing*') { throw 'not found' }
              Write-Host "launch $FilePath|$ArgumentList"
              [pscustomobject]@{ ExitCode = 0 }
            }
            function Get-AppxPackage { [CmdletBinding()] param([switch]$AllUsers, $Package) [pscustomobject]@{ Name = $Package } }
            function Remove-AppxPackage { [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [switch]$AllUsers) }
            $matched = @(
              [pscustomobject]@{ Kind = 'Win32'; Name = 'NoCmd' },
              [pscustomobject]@{ Kind = 'Win32'; Name = 'Quoted'; UninstallString = '"C:\X\u.exe" /x' },
              [pscustomobject]@{ Kind = 'Win32'; Name = 'Broken'; QuietUninstallString = 'C:\missing\u.exe /S' },
              [pscustomobject]@{ Kind = 'Appx'; Name = 'Store'; PackageFullName = 'Store_1' })
            $doForce = $false

            """ + Between(script, "foreach ($a in $matched)", "Write-Output \"__PHASE: 정리\""));

        var logs = events.Texts("log").ToList();
        Assert.Contains("launch C:\\X\\u.exe|/x /S", logs);
        Assert.Contains("[OK] 제거 시도 완료: NoCmd", logs);
        Assert.Contains("[OK] Appx 제거 완료: Store", logs);
        Assert.Contains("__APPLY appx \"Store\"", logs);
        Assert.Equal(new[] { "제거 명령이 없습니다: NoCmd", "종료코드 -1 : Broken" }, events.Texts("warn"));
        Assert.Equal(new[] { "제거 실행 실패: Broken : not found" }, events.Texts("error"));
    }

    [Fact]
    public async Task App_uninstall_cleans_only_below_the_base_folders()
    {
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var events = await Runs.OfScript(AppUninstallFunctions()
            + $"Write-Output ('safe ' + (Is-SafePath {Quote(data)}) + ' ' + (Is-SafePath {Quote(data + "/")}) + ' ' + (Is-SafePath {Quote(data + "/Acme")}) + ' ' + (Is-SafePath {Quote(data + "x")}))");
        Assert.Contains("safe False False True False", events.Texts("log"));
    }
}
