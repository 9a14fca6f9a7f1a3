using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;


namespace Vallaza.Agent.Service.Infrastructure
{
    /// <summary>
    /// Runs one script in its own PowerShell instance and sends each stream to its callback.
    /// Returns 1 if the run recorded any error, even a non-terminating one, was stopped, or ended
    /// with a non-zero exit, otherwise 0. Exceptions thrown by callbacks are swallowed, so a
    /// failing callback never stops the script.
    /// </summary>
    public sealed class PowerShellRunner
    {
        // ใน PowerShell7/Windows ให้ใช้ UTF8 (no BOM) เพื่อหลีกเลี่ยงสคริปต์อ่าน GBK ผิดพลาด

        public async Task<int> RunAsync(
            string scriptText,
            Dictionary<string, string>? args,
            CancellationToken ct,
            Func<object, Task>? onLog,
            Func<ProgressRecord, Task>? onProgress,
            Func<object, Task>? onInfo,
            Func<object, Task>? onVerbose,
            Func<object, Task>? onWarning,
            Func<object, Task>? onError)
        {
            var host = new ExitCodeHost();
            using var rs = RunspaceFactory.CreateRunspace(host);
            rs.Open();
            var ps = System.Management.Automation.PowerShell.Create(rs);

            try
            {
                // สลับ Console/Output encoding เป็น UTF-8 ก่อนรันสคริปต์จริง
                // A process without a console, such as the Windows service, can't set the console
                // encodings, so that failure is caught instead of counting as the run's error.
                const string enc = @"
try { [Console]::InputEncoding  = [System.Text.UTF8Encoding]::new($false) } catch {}
try { [Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false) } catch {}
$OutputEncoding = [System.Text.UTF8Encoding]::new($false)
if (Get-Variable -Name PSStyle -ErrorAction SilentlyContinue) { try { $PSStyle.OutputRendering='PlainText' } catch {} }
$ProgressPreference    = 'Continue'
$VerbosePreference     = 'Continue'
$InformationPreference = 'Continue'
$WarningPreference     = 'Continue'
";

                if (args is not null && args.Count > 0)
                {
                    // ส่งค่าเข้าไปเป็น Hashtable แทนการต่อสตริงลงในสคริปต์
                    var dict = new System.Collections.Hashtable(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in args)
                    {
                        dict[kv.Key ?? string.Empty] = kv.Value ?? string.Empty;
                    }
                    // Arguments are bound as a parameter, so keys and values never become script
                    // text. The later script reads them as $ArgsDict. Keys compare
                    // case-insensitively, so "Name" and "name" collapse to the value written last.
                    ps.AddScript("param($__argsTable) $ArgsDict = $__argsTable;").AddArgument(dict);
                }

                // The preamble is prepended to the same script so it always runs first. Setting
                // the preferences to 'Continue' lets progress, verbose, information and warning
                // records reach the streams instead of being dropped.
                ps.AddScript(enc + scriptText);

                // ---------- สตรีม ----------
                ps.Streams.Error.DataAdded += async (_, e) =>
                {
                    // These handlers are async lambdas on events, so nothing awaits them.
                    // Callbacks can overlap and may still be running after RunAsync returns.
                    if (onError is null) return;
                    try
                    {
                        var msg = ps.Streams.Error[e.Index]?.ToString() ?? string.Empty;
                        await onError(msg);
                    }
                    catch { }
                };

                ps.Streams.Information.DataAdded += async (_, e) =>
                {
                    try
                    {
                        var msg = ps.Streams.Information[e.Index]?.ToString() ?? string.Empty;
                        // Empty information records are skipped. Without onInfo, they go to onLog.
                        if (!string.IsNullOrEmpty(msg))
                        {
                            if (onInfo is not null) await onInfo(msg);
                            else if (onLog is not null) await onLog(msg);
                        }
                    }
                    catch { }
                };

                ps.Streams.Verbose.DataAdded += async (_, e) =>
                {
                    var msg = "[VERBOSE] " + (ps.Streams.Verbose[e.Index]?.ToString() ?? string.Empty);
                    try
                    {
                        if (onVerbose is not null) await onVerbose(msg);
                        else if (onLog is not null) await onLog(msg);
                    }
                    catch { }
                };

                ps.Streams.Warning.DataAdded += async (_, e) =>
                {
                    var msg = "[WARN] " + (ps.Streams.Warning[e.Index]?.ToString() ?? string.Empty);
                    try
                    {
                        // Warnings fall back to onError before onLog, so a caller that only
                        // handles errors still sees them.
                        if (onWarning is not null) await onWarning(msg);
                        else if (onError is not null) await onError(msg);
                        else if (onLog is not null) await onLog(msg);
                    }
                    catch { }
                };

                ps.Streams.Progress.DataAdded += async (_, e) =>
                {
                    if (onProgress is null) return;
                    try
                    {
                        var rec = ps.Streams.Progress[e.Index];
                        if (rec is not null) await onProgress(rec);
                    }
                    catch { }
                };

                // ---------- ออก ----------
                // โน้ต: WriteHost จะ map ไป Information stream → จะถูกดัก onInfo/onLog
                var output = new PSDataCollection<PSObject>();

                // Pipeline output only reaches onLog. The base object's text is preferred over the
                // PSObject wrapper.
                output.DataAdded += async (_, e) =>
                {
                    if (onLog is null) return;
                    try
                    {
                        var item = output[e.Index];
                        var text = item?.BaseObject?.ToString() ?? item?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(text)) await onLog(text);
                    }
                    catch { }
                };

                IAsyncResult ar = null!;
                try
                {
                    ar = ps.BeginInvoke<PSObject, PSObject>(null, output);

                    // Polls every 100 ms. If ct fires during the delay, Task.Delay throws, and the
                    // catch below stops the pipeline the same way the loop does.
                    while (!ar.IsCompleted)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            try { ps.Stop(); } catch { }
                            break;
                        }
                        await Task.Delay(100, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    try { ps.Stop(); } catch { }
                }
                finally
                {
                    // Script failures rethrown by EndInvoke are swallowed, so the result depends
                    // only on HadErrors.
                    try { if (ar is not null) ps.EndInvoke(ar); } catch { }
                }

                return ps.HadErrors || host.ExitCode is not (null or 0) || ps.InvocationStateInfo.State == PSInvocationState.Stopped ? 1 : 0;
            }
            finally
            {
                ps?.Dispose();
            }
        }
    }

    /// <summary>
    /// The script's host. It keeps the code of the script's exit, which the engine hands to the
    /// host, and otherwise has no user interface, like the engine's own default host.
    /// </summary>
    internal sealed class ExitCodeHost : PSHost
    {
        public int? ExitCode { get; private set; }
        public override void SetShouldExit(int exitCode) => ExitCode = exitCode;
        public override CultureInfo CurrentCulture { get; } = CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture { get; } = CultureInfo.CurrentUICulture;
        public override Guid InstanceId { get; } = Guid.NewGuid();
        public override string Name => "Vallaza.Agent";
        public override PSHostUserInterface? UI => null;
        public override Version Version => new(1, 0);
        public override void EnterNestedPrompt() => throw new NotSupportedException();
        public override void ExitNestedPrompt() => throw new NotSupportedException();
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
    }
}
