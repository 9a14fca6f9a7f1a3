using System.Text.Json;
using System.Text.RegularExpressions;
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
        Assert.Single(events.Texts("progress"), "scan 10%");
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
        Assert.Contains(100, fetched.Progresses());
        Assert.Contains(fetched.Texts("log"), t => t.StartsWith("다운로드 성공"));

        // BITS reports its progress and its job is completed.
        var bits = await Runs.OfScript("""
            function Start-BitsTransfer { [CmdletBinding()] param($Source, $Destination, [switch]$Asynchronous, $DisplayName) $global:dest = $Destination; [pscustomobject]@{ JobId = [guid]::Empty } }
            function Get-BitsTransfer {
              [CmdletBinding()] param([guid[]]$JobId, [string[]]$Name, [switch]$AllUsers)
              if ($JobId -notcontains [guid]::Empty) { return }
              if (-not $global:polled) { $global:polled = $true; return [pscustomobject]@{ JobState = 'Transferring'; BytesTotal = 20; BytesTransferred = 5 } }
              Set-Content -Path $global:dest -Value ('x' * 20)
              [pscustomobject]@{ JobState = 'Transferred'; BytesTotal = 20; BytesTransferred = 20 }
            }
            function Complete-BitsTransfer { [CmdletBinding()] param($BitsJob) Write-Host 'completed' }
            function Invoke-WebRequest { }

            """ + download);
        Assert.Contains(25, bits.Progresses());
        Assert.Contains("completed", bits.Texts("log"));
        Assert.Contains(bits.Texts("log"), t => t.StartsWith("다운로드 성공"));
    }

    [Fact]
    public async Task Disk_check_passes_chkdsks_report_on()
    {
        foreach (var mode in new[] { "scan", "fix" })
        {
            var script = new DiskCheckCommand().BuildScript(new() { ["drive"] = "D", ["mode"] = mode }, withPhaseMarkers: true);
            var events = await Runs.OfScript("function chkdsk { 'Stage 1: Examining basic file system structure ...'; 'Progress: 5 of 10 done; Stage: 50%; Total: 25%'; \"answer $input\" }\n" + script);
            Assert.Contains("Stage 1: Examining basic file system structure ...", events.Texts("log"));
            Assert.Contains(50, events.Progresses());
            Assert.Contains(mode == "fix" ? "answer Y" : "answer ", events.Texts("log"));
        }
    }

    [Fact]
    public async Task Smb_fix_fails_when_the_firewall_step_fails()
    {
        var script = new SmbFixCommand().BuildScript(new(), withPhaseMarkers: true);
        var events = await Runs.OfScript("""
            function Set-SmbServerConfiguration { [CmdletBinding()] param($EnableSMB2Protocol, [switch]$Force) }
            function Set-NetFirewallRule { [CmdletBinding()] param($Group, $DisplayGroup, $Enabled) Write-Error 'No rules found' }

            """ + string.Join("\n", script.Split('\n').Where(l => !l.Contains("IsInRole"))));
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "phase" && e.GetProperty("name").GetString() == "방화벽 규칙 활성");
        Assert.False(events.Done().GetProperty("ok").GetBoolean());
    }

    [Theory]
    [InlineData(typeof(SecurityAllowCommand))]
    [InlineData(typeof(SecurityBlockCommand))]
    public async Task Security_scripts_take_no_empty_vendor_word_nor_a_users_folder_as_root(Type command)
    {
        var dir = TempDir();
        var exe = Path.Combine(dir, "app", "a.exe");
        var userExe = Path.Combine(dir, "Users", "me", "tool", "b.exe");
        var service = Path.Combine(TempDir(), "svc.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        Directory.CreateDirectory(Path.GetDirectoryName(userExe)!);
        File.WriteAllText(exe, "");
        File.WriteAllText(userExe, "");
        File.WriteAllText(service, "");
        var script = ((ICommand)Activator.CreateInstance(command)!).BuildScript(new() { ["programs"] = "x" }, withPhaseMarkers: true);
        var events = await Runs.OfScript(
            "function Get-Item { [CmdletBinding()] param($LiteralPath) [pscustomobject]@{ VersionInfo = [pscustomobject]@{ CompanyName = '(주)테스트' } } }\n"
            + $"function Get-CimInstance([string]$ClassName) {{ [pscustomobject]@{{ PathName = '\"{service}\" -k svc' }} }}\nfunction schtasks {{ }}\n"
            + $"$env:PUBLIC = {Quote(Path.Combine(dir, "Users", "Public"))}\n"
            + Between(script, "function Get-VendorRootsAggressive", "$normInputs = @()")
            + $"Get-VendorRootsAggressive {Quote(exe)} | ForEach-Object {{ 'root ' + $_ }}\n"
            + $"Get-VendorRootsAggressive {Quote(userExe)} | ForEach-Object {{ 'user root ' + $_ }}");
        Assert.Equal(new[] { "root " + dir, "root " + Path.Combine(dir, "app"), "user root " + Path.GetDirectoryName(userExe) }, events.Texts("log"));
    }

    [Theory]
    [InlineData(typeof(SecurityAllowCommand))]
    [InlineData(typeof(SecurityBlockCommand))]
    public async Task Security_scripts_keep_the_rules_of_each_exe_of_one_name(Type command)
    {
        var exes = new[] { "a", "b" }.Select(d => Path.Combine(TempDir(), d, "app.exe")).ToArray();
        foreach (var exe in exes) { Directory.CreateDirectory(Path.GetDirectoryName(exe)!); File.WriteAllText(exe, ""); }
        var script = ((ICommand)Activator.CreateInstance(command)!).BuildScript(new() { ["programs"] = "x" }, withPhaseMarkers: true);
        var events = await Runs.OfScript($$"""
            $global:rules = [System.Collections.Generic.List[object]]::new()
            function Get-NetFirewallRule { [CmdletBinding()] param($DisplayName) $global:rules | Where-Object { -not $DisplayName -or $_.DisplayName -eq $DisplayName } }
            function Remove-NetFirewallRule {
              [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, $DisplayName)
              process { @($global:rules | Where-Object { $_ -eq $InputObject -or ($DisplayName -and $_.DisplayName -eq $DisplayName) }) | ForEach-Object { [void]$global:rules.Remove($_) } }
            }
            function New-NetFirewallRule { [CmdletBinding()] param($DisplayName, $Direction, $Action, $Program, $Profile, $Enabled, $EdgeTraversalPolicy) $global:rules.Add([pscustomobject]@{ DisplayName = $DisplayName; Program = $Program }) }
            function Get-NetFirewallApplicationFilter { [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject) process { $InputObject } }
            $targets = @({{Quote(exes[0])}}, {{Quote(exes[1])}}); $doAllow = $true

            """ + Between(script, "$prefix = 'RC Sec'", "if (-not ([Security.Principal")
            + script[script.IndexOf("foreach ($exe in $targets)")..]
            + "\n$global:rules | ForEach-Object { 'rule ' + $_.Program }");
        Assert.Equal(new[] { exes[0], exes[0], exes[1], exes[1] }, events.Texts("log").Where(t => t.StartsWith("rule ")).Select(t => t[5..]));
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
            function Get-AppxPackage {
              [CmdletBinding()] param([switch]$AllUsers, $Name, $Publisher, [ValidateSet('Main', 'Framework', 'Resource', 'Bundle', 'Optional')]$PackageTypeFilter)
              'Other_1', 'Store_1' | ForEach-Object { [pscustomobject]@{ PackageFullName = $_ } }
            }
            function Remove-AppxPackage { [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [switch]$AllUsers) process { Write-Host "remove $($InputObject.PackageFullName)" } }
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
        Assert.Single(logs, t => t.StartsWith("remove "));
        Assert.Contains("remove Store_1", logs);
        Assert.Equal(new[] { "제거 명령이 없습니다: NoCmd", "종료코드 -1 : Broken" }, events.Texts("warn"));
        Assert.Equal(new[] { "제거 실행 실패: Broken : not found" }, events.Texts("error"));
    }

    [Fact]
    public async Task App_uninstall_lists_every_users_uninstall_keys()
    {
        var events = await Runs.OfScript(AppUninstallFunctions() + """
            function Get-ChildItem {
              [CmdletBinding()] param([Parameter(Position = 0)][string]$Path)
              if ($Path -eq 'Registry::HKEY_USERS') {
                'S-1-5-18', 'S-1-5-21-1-2-3-1001', 'S-1-5-21-1-2-3-1001_Classes' | ForEach-Object { [pscustomobject]@{ Name = "HKEY_USERS\$_"; PSChildName = $_ } }
              } elseif ($Path -eq 'Registry::HKEY_USERS\S-1-5-21-1-2-3-1001\Software\Microsoft\Windows\CurrentVersion\Uninstall') {
                [pscustomobject]@{ PSPath = 'user-key' }
              }
            }
            function Get-ItemProperty { [CmdletBinding()] param([string]$Path) if ($Path -eq 'user-key') { [pscustomobject]@{ DisplayName = 'User App' } } }
            Get-InstalledApps | ForEach-Object { 'app ' + $_.Name }
            """);
        Assert.Equal(new[] { "app User App" }, events.Texts("log"));
    }

    [Fact]
    public async Task App_uninstall_removes_the_apps_key_and_with_force_the_publishers_keys()
    {
        var script = new AppUninstallCommand().BuildScript(new() { ["programs"] = "x" }, withPhaseMarkers: true);
        var events = await Runs.OfScript(AppUninstallFunctions() + """
            function Get-ChildItem {
              [CmdletBinding()] param([Parameter(Position = 0)][string]$Path)
              if ($Path -eq 'HKLM:\SOFTWARE') { [pscustomobject]@{ Name = 'HKEY_LOCAL_MACHINE\SOFTWARE\Acme'; PSPath = 'Microsoft.PowerShell.Core\Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Acme' } }
            }
            function Remove-Item { [CmdletBinding()] param([string]$LiteralPath, [switch]$Recurse, [switch]$Force) Write-Host "remove $LiteralPath" }
            $doVendor = $true; $doForce = $true
            $matched = @([pscustomobject]@{ Kind = 'Win32'; Name = 'Tool'; Publisher = 'Acme'; PSPath = 'Microsoft.PowerShell.Core\Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool' })

            """ + Between(script, "# Win32 잔재 정리", "Write-Output (\"__DONE"));
        Assert.Equal(new[] {
            @"remove Microsoft.PowerShell.Core\Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool",
            @"__CLEAN reg Microsoft.PowerShell.Core\Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Acme",
            @"remove Microsoft.PowerShell.Core\Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Acme" }, events.Texts("log"));
    }

    [Fact]
    public async Task App_uninstall_cleans_only_below_the_base_folders()
    {
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var events = await Runs.OfScript(AppUninstallFunctions()
            + $"Write-Output ('safe ' + (Is-SafePath {Quote(data)}) + ' ' + (Is-SafePath {Quote(data + "/")}) + ' ' + (Is-SafePath {Quote(data + "/Acme")}) + ' ' + (Is-SafePath {Quote(data + "x")}))");
        Assert.Contains("safe False False True False", events.Texts("log"));
    }

    [Fact]
    public void Each_commands_phases_step_its_estimator()
    {
        foreach (var cmd in new ICommand[] { new WinRepairBasicCommand(), new StoreCacheResetCommand(), new StorageOptimizeCommand(), new CleanupTempCommand(), new CleanupComponentsCommand() })
        {
            var estimator = ProgressEstimator.For(cmd.Name);
            var script = cmd.BuildScript(new() { ["drive"] = "C" }, withPhaseMarkers: true);
            var steps = Regex.Matches(script, @"__PHASE:\s*([^""$]+)""|_Phase\('([^']+)'\)")
                .Select(m => estimator.Step((m.Groups[1].Value + m.Groups[2].Value).Trim())).ToList();
            Assert.True(steps.Max() > 0, cmd.Name);
        }
    }

    /// <summary>cleanup_temp's script with every folder it reads from the environment made under a fresh folder.</summary>
    private static (string Script, string Home) CleanupTemp(Dictionary<string, string> args)
    {
        var home = TempDir();
        var script = new CleanupTempCommand().BuildScript(args, withPhaseMarkers: true).Replace("$env:USERNAME", "'user'");
        foreach (var name in new[] { "TEMP", "ProgramData", "APPDATA", "LOCALAPPDATA", "SystemRoot" })
        {
            Directory.CreateDirectory(Path.Combine(home, name));
            script = script.Replace("$env:" + name, Quote(Path.Combine(home, name)));
        }
        Assert.DoesNotContain("$env:", script);
        // A delete of a path with "locked" in it fails as a file in use does.
        return ("""
            function Remove-Item {
              [CmdletBinding()] param([string]$LiteralPath, [switch]$Recurse, [switch]$Force)
              if ($LiteralPath -like '*locked*') { Write-Error "The process cannot access '$LiteralPath' because it is being used by another process."; return }
              Microsoft.PowerShell.Management\Remove-Item @PSBoundParameters
            }

            """ + script, home);
    }

    private static string OldFile(string dir, string name, int bytes = 1 << 20)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
        return path;
    }

    private static JsonElement Summary(List<JsonElement> events) => events.Single(e => e.GetProperty("type").GetString() == "json").GetProperty("data");

    [Fact]
    public async Task Cleanup_temp_counts_its_deletes_and_failures_in_both_modes()
    {
        var (script, home) = CleanupTemp(new());
        var temp = Path.Combine(home, "TEMP");
        var old = OldFile(temp, "old.tmp");
        var locked = OldFile(temp, "locked.tmp");
        File.WriteAllText(Path.Combine(temp, "new.tmp"), "x");
        var gpu = Path.Combine(home, "LOCALAPPDATA", "Google", "Chrome", "User Data", "locked", "GPUCache");
        Directory.CreateDirectory(gpu);

        var events = await Runs.OfScript(script);
        var logs = events.Texts("log").ToList();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(Path.Combine(temp, "new.tmp")));
        Assert.Contains(logs, t => t.StartsWith($"- GPUCache 실패: {gpu} — The process cannot access"));
        Assert.Contains(logs, t => t.StartsWith("RebootCleanup: "));
        Assert.DoesNotContain(logs, t => t.StartsWith("System.Collections"));
        var summary = Summary(events);
        Assert.Equal((1, 1.0, 2), (summary.GetProperty("touched").GetInt32(), summary.GetProperty("deletedMB").GetDouble(), summary.GetProperty("fail").GetInt32()));
        Assert.True(summary.GetProperty("scheduledRebootCleanup").ValueKind is JsonValueKind.True or JsonValueKind.False);
        var list = Directory.GetFiles(Path.Combine(home, "ProgramData"), "RC_RebootCleanup_*.txt").Single();
        Assert.Equal(new[] { gpu, locked }, File.ReadAllLines(list));

        // Safe mode: a browser cache under "User Data" goes, a folder with a deny name stays, and a failed delete counts.
        (script, home) = CleanupTemp(new() { ["safe"] = "true", ["dryRun"] = "false", ["kill"] = "false" });
        var data = Path.Combine(home, "LOCALAPPDATA", "Google", "Chrome", "User Data");
        var cache = Path.GetDirectoryName(OldFile(Path.Combine(data, "Default", "Cache"), "f"));
        OldFile(Path.Combine(data, "locked", "Cache"), "f");
        var storage = Path.Combine(home, "LOCALAPPDATA", "Vallaza", "WebView2Profile", "Storage");
        Directory.CreateDirectory(storage);
        OldFile(Path.Combine(home, "LOCALAPPDATA", "Microsoft", "Windows", "WebCache"), "locked.dat");

        events = await Runs.OfScript(script);
        Assert.False(Directory.Exists(cache));
        Assert.True(Directory.Exists(storage));
        summary = Summary(events);
        Assert.Equal((1, 1.0), (summary.GetProperty("touched").GetInt32(), summary.GetProperty("deletedMB").GetDouble()));
        Assert.Equal(3, summary.GetProperty("fail").GetInt32());
    }

    [Fact]
    public async Task Cleanup_temp_ends_a_sweep_at_the_limit()
    {
        var (script, home) = CleanupTemp(new() { ["limitMB"] = "1" });
        var files = new[] { "a.tmp", "b.tmp" }.Select(n => OldFile(Path.Combine(home, "TEMP"), n)).ToArray();
        var caches = new[] { "Microsoft/Windows/ShaderCache", "Google/Chrome/User Data/Default/GPUCache" }.Select(d => Path.Combine(home, "LOCALAPPDATA", d)).ToArray();
        foreach (var dir in caches) Directory.CreateDirectory(dir);

        var events = await Runs.OfScript(script);
        Assert.Equal(new[] { false, true }, files.Select(File.Exists));
        Assert.All(caches, dir => Assert.True(Directory.Exists(dir)));
        Assert.Equal(3, events.Texts("log").Count(t => t == "※ 용량 제한 도달"));
        var summary = Summary(events);
        Assert.Equal((1, 0), (summary.GetProperty("touched").GetInt32(), summary.GetProperty("fail").GetInt32()));

        (script, home) = CleanupTemp(new() { ["safe"] = "true", ["dryRun"] = "false", ["kill"] = "false", ["limitMB"] = "1" });
        var data = Path.Combine(home, "LOCALAPPDATA", "Google", "Chrome", "User Data");
        files = new[] { "Default", "Profile 2" }.Select(p => OldFile(Path.Combine(data, p, "Cache"), "f")).ToArray();

        events = await Runs.OfScript(script);
        Assert.Equal(new[] { false, true }, files.Select(File.Exists));
        Assert.Contains("※ 용량 제한 도달", events.Texts("log"));
        summary = Summary(events);
        Assert.Equal((1, 0), (summary.GetProperty("touched").GetInt32(), summary.GetProperty("fail").GetInt32()));
    }

    [Fact]
    public async Task Cleanup_temp_removes_its_lock_when_the_session_exits()
    {
        var (script, home) = CleanupTemp(new());
        var events = await Runs.OfScript(script[..script.IndexOf("function Stop-DevIfNeeded")]
            + "Write-Output ('lock ' + (Test-Path -LiteralPath $LockFile))\nNew-Event PowerShell.Exiting | Out-Null\nStart-Sleep -Milliseconds 200");
        Assert.Contains("lock True", events.Texts("log"));
        Assert.False(File.Exists(Path.Combine(home, "TEMP", "RC_CleanupTemp_user.lock")));
    }
}
