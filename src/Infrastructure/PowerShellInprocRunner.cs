/*
 * Runs a PowerShell script in a new in-process runspace. A bootstrap placed before the script sets
 * UTF-8 encoding, plain-text rendering where available, and Continue preferences for the progress,
 * verbose, information and warning streams. Arguments reach the script as a case-insensitive
 * $ArgsDict hashtable variable, not as script text. Each output object and stream record is
 * forwarded to its callback as it is added, while the caller polls for completion and cancellation
 * every 100 ms.
 */
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Vallaza.Agent.Service.Infrastructure;

public sealed class PowerShellInprocRunner
{
    /// <summary>
    /// Returns only 0 or 1: 1 for a recorded error, a stop or a non-zero exit. Handlers are async
    /// lambdas the pipeline never awaits, so messages can arrive interleaved.
    /// </summary>
    public async Task<int> RunAsync(
        string scriptText,
        IDictionary<string,string>? args,
        CancellationToken ct,
        Func<string, Task> onLog,
        Func<string, Task> onErr,
        Func<int, string, Task> onProgress,
        Func<string, Task>? onVerbose = null,
        Func<string, Task>? onWarning = null)
    {
        // The host is kept so its ExitCode can be checked when the result is computed.
        var host = new ExitCodeHost();
        using var rs = RunspaceFactory.CreateRunspace(host);
        rs.Open();

        using var ps = PowerShell.Create();
        ps.Runspace = rs;

        // 인코딩/스트림 설정을 스크립트 앞에 붙여 처리
        // $PSStyle.OutputRendering='PlainText'는 PS7.2+에만 있으니 try/catch로 가드합니다.
        var bootstrap =
        @"
try { [Console]::InputEncoding  = [System.Text.UTF8Encoding]::new($false) } catch {}
try { [Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false) } catch {}
$OutputEncoding = [System.Text.UTF8Encoding]::new($false)
if (Get-Variable -Name PSStyle -ErrorAction SilentlyContinue) { try { $PSStyle.OutputRendering='PlainText' } catch {} }
$ProgressPreference    = 'Continue'
$VerbosePreference     = 'Continue'
$InformationPreference = 'Continue'
$WarningPreference     = 'Continue'
";

        // 스크립트 바인딩
        if (args is { Count: > 0 })
        {
            // $ArgsDict로 명시적 바인딩 (스크립트 텍스트에 값을 붙이지 않고 변수로 전달)
            var argsDict = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach(var kv in args)
            {
                // Null values become empty strings. A later key that differs only in case
                // overwrites the earlier entry.
                argsDict[kv.Key ?? string.Empty] = kv.Value ?? string.Empty;
            }
            // Set on the runspace before invocation so the script can read $ArgsDict. With no args
            // the variable is never defined.
            rs.SessionStateProxy.SetVariable("ArgsDict", argsDict);
        }
        // The bootstrap runs in the same script as the caller's text, so its preference settings
        // apply to that text.
        ps.AddScript(bootstrap + scriptText);

        // 이벤트 구독
        ps.Streams.Error.DataAdded += async (_, e) =>
        {
            if (onErr == null) return;
            try { var rec = ps.Streams.Error[e.Index]; await onErr(rec?.ToString() ?? string.Empty); } catch {}
        };

        ps.Streams.Information.DataAdded += async (_, e) =>
        {
            // Empty information messages are dropped rather than forwarded.
            try { var rec = ps.Streams.Information[e.Index]; var msg = rec?.ToString() ?? string.Empty;
                  if (!string.IsNullOrEmpty(msg) && onLog != null) await onLog(msg); } catch {}
        };

        ps.Streams.Verbose.DataAdded += async (_, e) =>
        {
            var msg = "[VERBOSE] " + (ps.Streams.Verbose[e.Index]?.ToString() ?? string.Empty);
            try
            {
                if (onVerbose != null) await onVerbose(msg);
                else if (onLog != null) await onLog(msg);
            }
            catch {}
        };

        ps.Streams.Warning.DataAdded += async (_, e) =>
        {
            var msg = "[WARN] " + (ps.Streams.Warning[e.Index]?.ToString() ?? string.Empty);
            try
            {
                // Warnings go to onWarning if given, otherwise to onErr, otherwise to onLog.
                if (onWarning != null) await onWarning(msg);
                else if (onErr != null) await onErr(msg);
                else if (onLog != null) await onLog(msg);
            }
            catch {}
        };

        ps.Streams.Progress.DataAdded += async (_, e) =>
        {
            if (onProgress == null) return;
            try
            {
                var rec = ps.Streams.Progress[e.Index];
                int pct = rec?.PercentComplete ?? 0;
                // Out-of-range values, such as -1 for unknown or 150, are reported as 0.
                if (pct < 0 || pct > 100) pct = 0;

                // The status is appended only when it has text. For example, activity "Scan" with
                // status "C:" gives "Scan C:", and an empty status gives just "Scan".
                string statusLine = !string.IsNullOrWhiteSpace(rec?.StatusDescription)
                    ? (rec?.Activity + " " + rec?.StatusDescription)
                    : (rec?.Activity);

                await onProgress(pct, statusLine ?? "");
            }
            catch {}
        };

        // 출력 파이프 구독
        var output = new PSDataCollection<PSObject>();
        output.DataAdded += async (_, e) =>
        {
            if (onLog == null) return;
            try
            {
                // e.Index 기반으로 단일 항목만 꺼냄
                var item = output[e.Index];
                // Prefers the text of the wrapped object. Items whose text is empty are skipped.
                var msg = item?.BaseObject?.ToString() ?? item?.ToString() ?? "";
                if (string.IsNullOrEmpty(msg)) return;
                await onLog(msg);
            }
            catch {}
        };

        // 비동기 실행 + 취소 폴링
        IAsyncResult? ar = null;
        try
        {
            // No input collection is passed. Results flow into output, whose DataAdded handler
            // forwards them to onLog.
            ar = ps.BeginInvoke<PSObject, PSObject>(null, output);

            while (!ar.IsCompleted)
            {
                // Cancellation stops the pipeline and leaves the loop. The resulting Stopped state
                // makes the return value 1.
                if (ct.IsCancellationRequested)
                {
                    try { ps.Stop(); } catch {}
                    break;
                }
                // The delay also observes ct, so cancellation during the wait throws into the
                // catch below, which stops the pipeline there.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            try { ps.Stop(); } catch {}
        }
        finally
        {
            // EndInvoke waits for the pipeline to finish. Any exception it throws is swallowed, so
            // the result is worked out from the recorded state alone.
            try { if (ar != null) ps.EndInvoke(ar); } catch {}
        }

        // 종료코드: 에러, 중지, 0이 아닌 exit면 1, 아니면 0
        return ps.HadErrors || host.ExitCode is not (null or 0) || ps.InvocationStateInfo.State == PSInvocationState.Stopped ? 1 : 0;
    }
}
