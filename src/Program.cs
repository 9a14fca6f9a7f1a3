/*
 * Hosts a local HTTP agent that can run as a Windows service and accept maintenance commands. POST
 * /run copies the arguments and passes them through LegacyArgSanitizer, a registry lookup and the
 * command's own SanitizeArgs before CommandRunner starts it. Clients then follow the run over
 * server-sent events at /stream/{runId}. CpuSampler is one shared singleton: the host starts its
 * one-second timer, and /status reads its latest value. ProgressEstimator turns reported step
 * names into a forward-only percentage from per-command weight tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Text.RegularExpressions;
using System.Text.Json;
using Vallaza.Agent.Service.Infrastructure;


namespace Vallaza.Agent.Service;

/// <summary>
/// Normalizes arguments in place for disk_check, storage_optimize and driver_fix before the
/// registry sees them; every other non-blank command passes through unchanged with true.
/// </summary>
public static class LegacyArgSanitizer
{
    /// <summary>
    /// Null args throws, and a blank cmd fails with "cmd required". On success the dictionary holds
    /// the cleaned values, so callers must reuse it rather than the original input.
    /// </summary>
    public static bool TrySanitize(string cmd, Dictionary<string,string> args, out string error)
    {
        error = null;
        if (args == null) throw new ArgumentNullException(nameof(args));
        if (string.IsNullOrWhiteSpace(cmd)) { error = "cmd required"; return false; }

        // Lowercasing first means "DISK_CHECK" and "disk_check" take the same branch.
        var c = cmd.ToLowerInvariant();
        switch (c)
        {
            case "disk_check":
            {
                var drive = args.TryGetValue("drive", out var d) ? d : "C";
                // Example: " d: " trims to "d:", loses the colon to become "d", passes the
                // single-letter check and is stored as "D"; "CD" or an empty value fails.
                var drv = drive.Trim().TrimEnd(':');
                if (!DriveRegex.IsMatch(drv)) { error = $"invalid drive letter: {drv}"; return false; }
                args["drive"] = drv.ToUpperInvariant();
                // A missing mode defaults to scan, and only scan or fix survive.
                var mode = (args.TryGetValue("mode", out var m) ? m : "scan").Trim().ToLowerInvariant();
                if (mode != "scan" && mode != "fix") { error = $"invalid mode: {mode} (use scan|fix)"; return false; }
                args["mode"] = mode;
                break;
            }
            case "storage_optimize":
            {
                var drive = args.TryGetValue("drive", out var d) ? d : "C";
                var drv = drive.Trim().TrimEnd(':');
                if (!DriveRegex.IsMatch(drv)) { error = $"invalid drive letter: {drv}"; return false; }
                args["drive"] = drv.ToUpperInvariant();
                break;
            }
            case "driver_fix":
            {
                // Sources are only trimmed and lowercased here, not checked against a list.
                var sources = args.TryGetValue("sources", out var s) ? s : "local,wu,winget";
                var normalized = sources.Trim().ToLowerInvariant();
                args["sources"] = normalized;

                // The key is written back even when absent, so later code always finds localPath,
                // possibly empty.
                var localPath = args.TryGetValue("localPath", out var lp) ? lp : "";
                localPath = localPath.Trim();
                args["localPath"] = localPath;

                // Aggressive is lowercased but accepts any value at this stage.
                var aggressive = (args.TryGetValue("aggressive", out var ag) ? ag : "false").Trim().ToLowerInvariant();
                args["aggressive"] = aggressive;

                var reboot = (args.TryGetValue("reboot", out var rb) ? rb : "auto").Trim().ToLowerInvariant();
                if (reboot != "auto" && reboot != "never" && reboot != "always")
                { error = "reboot must be auto|never|always"; return false; }
                args["reboot"] = reboot;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Matches exactly one ASCII letter, with no colon or path.
    /// </summary>
    private static readonly Regex DriveRegex = new("^[A-Za-z]$", RegexOptions.Compiled);
}


/// <summary>
/// Each command gets a table of named steps whose weights, checked table by table, add up to 1.0;
/// unknown commands get a single Processing step.
/// </summary>
public sealed class ProgressEstimator
{
    private readonly (string Name, double Weight)[] _steps;
    /// <summary>
    /// _accum is the completed fraction, and _index is the last step reached, -1 before any.
    /// </summary>
    private double _accum;
    private int _index = -1;

    private ProgressEstimator((string,double)[] steps) => _steps = steps;

    public static ProgressEstimator For(string cmd) => cmd.ToLowerInvariant() switch
    {
        // 단계형(진행률 추정)
        "win_repair_basic" => new(new (string,double)[] {
            ("SFC 1/2", 0.35), ("DISM RestoreHealth", 0.30), ("SFC 2/2", 0.35)
        }),
        "wu_reset" => new(new (string,double)[] {
            ("서비스 중지", 0.25), ("캐시 삭제", 0.35), ("서비스 시작", 0.40)
        }),
        "printer_reset" => new(new (string,double)[] {
            ("스풀러/워크플로우 서비스 중지", 0.20), ("스풀 관련 프로세스 정리", 0.20),
            ("대기열 삭제(WMI)", 0.20), ("PRINTERS 폴더 정리", 0.20),
            ("스풀러/워크플로우 서비스 시작", 0.10), ("상태 점검", 0.10)
        }),
        "network_fix" => new(new (string,double)[] {
            ("네트워크 프로필 Private", 0.25), ("Winsock/IP 리셋", 0.35),
            ("방화벽 규칙 활성", 0.25), ("DNS 플러시", 0.15)
        }),
        "smb_fix" => new(new (string,double)[] { ("SMB2 활성", 0.50), ("방화벽 규칙 활성", 0.50) }),
        "cleanup_temp" => new(new (string,double)[] { ("%TEMP% 정리", 0.50), ("Prefetch 정리", 0.50) }),
        "cleanup_strong" => new(new (string,double)[] {
            ("복구 지점 생성", 0.05), ("서비스 중지(WSearch/Spooler)", 0.15),
            ("TEMP/Prefetch 정리", 0.25), ("최근 항목/점프목록/썸네일 캐시", 0.25),
            ("레지스트리 MRU/캐시(사용자)", 0.15), ("AppCompatCache/검색 인덱스", 0.10),
            ("PRINTERS 큐 폴더", 0.03), ("서비스 재시작", 0.02)
        }),
        "dns_reset_adapter" => new(new (string,double)[] {
            ("DNS 플러시", 0.20), ("어댑터 비활성", 0.40), ("어댑터 활성", 0.40)
        }),
        // 단일단계(작업 완료 시 100%)
        "driver_scan" => new(new (string,double)[] { ("장치 스캔", 1.0) }),
        "storage_optimize" => new(new (string,double)[] { ("최적화", 1.0) }),
        "sysinfo_report" => new(new (string,double)[] { ("시스템 정보 수집", 1.0) }),
        "reg_tweak_fastmenu" => new(new (string,double)[] { ("MenuShowDelay=0", 1.0) }),
        "cleanup_wu_cache" => new(new (string,double)[] { ("서비스 중지(WU/BITS/CRYPT)", 0.30), ("캐시 삭제", 0.40), ("서비스 시작", 0.30) }),
        "cleanup_components" => new(new (string,double)[] { ("DISM_STARTCOMPONENTCLEANUP", 1.0) }),
        "cleanup_delivery" => new(new (string,double)[] { ("Delivery Optimization 중지", 0.20), ("캐시 삭제", 0.60), ("서비스 시작", 0.20) }),
        "cleanup_windowsold" => new(new (string,double)[] { ("권한 획득/삭제", 1.0) }),
        "cleanup_recyclebin" => new(new (string,double)[] { ("휴지통 비우기(모든 드라이브)", 1.0) }),
        "cleanup_iconcache" => new(new (string,double)[] { ("Explorer 종료", 0.20), ("아이콘/썸네일 캐시 삭제", 0.60), ("Explorer 재시작", 0.20) }),
        "cleanup_shadowcopies" => new(new (string,double)[] { ("섀도우카피 삭제(전체)", 1.0) }),
        "driver_store_report" => new(new (string,double)[] { ("드라이버 스토어 인벤토리", 1.0) }),
        "driver_store_prune" => new(new (string,double)[] { ("드라이버 스토어 정리(보수적)", 1.0) }),
        "storage_trim_all" => new(new (string,double)[] { ("고정 드라이브 ReTrim", 1.0) }),
        "store_cache_reset" => new(new (string,double)[] { ("실행", 1.0) }),
        "disk_check" => new(new (string,double)[] { ("CHKDSK /scan", 1.0) }),
        "driver_fix" => new(new (string,double)[] {
            ("권한/네트워크/도구 점검", 0.05), ("복구 지점 생성", 0.05), ("문제 장치 스캔", 0.15),
            ("로컬 INF 적용", 0.25), ("Windows Update(Drivers)", 0.25), ("winget 제조사 패키지", 0.15),
            ("최종 스캔/정리", 0.10)
        }),
        _ => new(new (string,double)[] { ("Processing", 1.0) })
    };

    /// <summary>
    /// Example for win_repair_basic: Step("DISM RestoreHealth") first credits SFC 1/2 and DISM
    /// (0.35+0.30) and returns 65. A later Step("SFC 1/2") is behind _index and still returns 65.
    /// Step("SFC 2/2") adds 0.35, reaches 1.0, is capped to 0.99 and returns 99. Name matching
    /// ignores case.
    /// </summary>
    public int Step(string name)
    {
        // 알 수 없는 단계명이면 현재값 유지
        var i = Array.FindIndex(_steps, s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return (int)Math.Round(_accum * 100);
        // 순방향만 허용
        if (i > _index)
        {
            // Skipped steps are credited too, so jumping ahead never loses their weight.
            for (int k = _index + 1; k <= i; k++) _accum += _steps[k].Weight;
            _index = i;
            // 단계 경계에서 100에 도달하지 않도록 상한 완만 제한(최종 100은 Done에서)
            _accum = Math.Min(_accum, 0.99);
        }
        // Math.Round here rounds to nearest with ties to even.
        return (int)Math.Round(_accum * 100);
    }
}

/// <summary>
/// Reads total CPU load once a second on a timer thread and keeps the latest valid reading for any
/// caller.
/// </summary>
public sealed class CpuSampler : IHostedService, IDisposable
{
    private readonly PerformanceCounter _cpu;
    private System.Threading.Timer? _timer;
    private double _current;

    /// <summary>
    /// The Processor Information category is tried first; if creating it throws, the older
    /// Processor category is used instead.
    /// </summary>
    public CpuSampler()
    {
        try
        {
            _cpu = new PerformanceCounter("Processor Information", "% Processor Time", "_Total", true);
        }
        catch
        {
            _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
        }
        // A rate counter needs an earlier sample, so this first read only primes the next one.
        try { _cpu.NextValue(); } catch { /* warmup */ }
    }

    /// <summary>
    /// Pairs with Interlocked.Exchange in the timer callback; it reads 0 until the first tick
    /// lands.
    /// </summary>
    public double CurrentPercent => Volatile.Read(ref _current);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // First tick after one second, then every second. A failed or non-finite read leaves the
        // previous value in place.
        _timer = new System.Threading.Timer(_ =>
        {
            try
            {
                var v = _cpu.NextValue();
                // NaN / Infinity 방지: 유효한 유한값만 저장
                if (double.IsFinite(v))
                    // 0~100 범위로 클램프
                    Interlocked.Exchange(ref _current, Math.Clamp(v, 0f, 100f));
            }
            catch { /* ignore */ }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only halts the timer; the counter and timer are released in Dispose.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _cpu?.Dispose();
    }
}

public class Program
{
    public static void Main(string[] args)
    {
        // args goes by ref so the guard can change it before the builder reads it.
        if (OperatingSystem.IsWindows() && !ServiceGuard.IsServiceContext())
            ServiceGuard.RelaunchSelfAsAdminIfNeeded(ref args);

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService(o => o.ServiceName = "Vallaza.Agent.Service");
        // Without a configured urls value the agent binds only to loopback port 8765.
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:8765");

        builder.Services.AddAgentCore();
        builder.Services.AddSingleton<CommandBus>();
        builder.Services.AddSingleton<PowerShellRunner>();
        builder.Services.AddSingleton<CpuSampler>();
        // The factory hands the host the same singleton that /status injects, so both see one
        // sampler.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CpuSampler>());
        builder.Services.AddHostedService<Worker>();

        var app = builder.Build();
        // Must come before UseStaticFiles so "/" is rewritten to a default file that static files
        // can then serve.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.MapGet("/ping", () => "pong");
        app.MapGet("/status", (CpuSampler cpu) => Results.Json(new { status = "ok", cpu = cpu.CurrentPercent }));
        // Names that TryGet fails on come out as null entries in the JSON array.
        app.MapGet("/commands", (CommandRegistry registry) => registry.Names
            .Select(n => registry.TryGet(n, out var c) ? new { name = c.Name, args = c.AllowedArgs } : null));

        app.MapPost("/run", (RunRequest req, CommandRegistry registry, CommandRunner runner) =>
        {
            // The copy ignores key case so "Drive" and "drive" match; input keys that differ only
            // by case make this constructor throw.
            var args = new Dictionary<string, string>(req.Args ?? new(), StringComparer.OrdinalIgnoreCase);
            // A null or empty cmd fails here with 400 before the registry lookup, which is why Cmd
            // can be treated as non-null below.
            if (!LegacyArgSanitizer.TrySanitize(req.Cmd ?? "", args, out var error))
                return Results.Json(new { error }, statusCode: 400);
            if (!registry.TryGet(req.Cmd!, out var cmd))
                return Results.Json(new { error = $"알 수 없는 명령: {req.Cmd}" }, statusCode: 404);
            // The command's own rules see arguments the legacy pass has already normalized.
            if (!cmd.SanitizeArgs(args, out error))
                return Results.Json(new { error }, statusCode: 400);
            return Results.Json(new { runId = runner.Start(cmd, args) });
        });

        app.MapGet("/stream/{runId}", async (string runId, HttpContext ctx, CommandBus bus) =>
        {
            // Unknown run ids get 404 before any event-stream output starts.
            if (!bus.TryGetStream(runId, out _)) { ctx.Response.StatusCode = 404; return; }
            await Sse.Comment(ctx.Response, "run " + runId, ctx.RequestAborted);
            // Each bus message is JSON text, parsed back into a JsonElement before sending; the
            // loop ends when the subscription ends or the client disconnects.
            await foreach (var msg in bus.Subscribe(runId).WithCancellation(ctx.RequestAborted))
                await Sse.Send(ctx.Response, JsonSerializer.Deserialize<JsonElement>(msg), ctx.RequestAborted);
        });

        app.MapPost("/shutdown", (HttpContext ctx, IHostApplicationLifetime lifetime) =>
        {
            // Stopping after the response completes lets the caller receive its 200 before the
            // host shuts down.
            ctx.Response.OnCompleted(() => { lifetime.StopApplication(); return Task.CompletedTask; });
            return Results.Ok();
        });

        app.Run();
    }

    /// <summary>
    /// Both fields are nullable so a partial body still binds, and the /run handler supplies the
    /// defaults.
    /// </summary>
    public sealed record RunRequest(string? Cmd, Dictionary<string, string>? Args);
}
