using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Vallaza.Agent.Service;

namespace Vallaza.Agent.Service.Tests;

/// <summary>The service's jobs, through the host that Program.Main builds.</summary>
public class ServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public ServiceTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Ping_and_status_answer_with_cpu_percent()
    {
        Assert.Equal("pong", await _client.GetStringAsync("/ping"));
        var status = await _client.GetFromJsonAsync<JsonElement>("/status");
        Assert.Equal("ok", status.GetProperty("status").GetString());
        Assert.InRange(status.GetProperty("cpu").GetDouble(), 0, 100);
    }

    [Fact]
    public async Task Worker_logs_its_heartbeat()
    {
        var logs = new LogCapture();
        // The capture provider must be registered before the host is built, so this test uses its
        // own derived factory rather than the shared one.
        using var factory = _factory.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(logs)));
        // Creating a client is what starts the host. Without it the worker never runs.
        factory.CreateClient();
        // The worker logs on its own schedule, so this polls every 100 ms and gives up after 50
        // tries (about 5 s) before asserting.
        for (var i = 0; i < 50 && !logs.Lines.Any(l => l.StartsWith("Worker running at")); i++) await Task.Delay(100);
        Assert.Contains(logs.Lines, l => l.StartsWith("Worker running at"));
    }

    [Fact]
    public async Task Commands_lists_all_21_with_their_args()
    {
        var list = await _client.GetFromJsonAsync<JsonElement[]>("/commands");
        Assert.Equal(21, list!.Length);
        var disk = list.Single(c => c.GetProperty("name").GetString() == "disk_check");
        Assert.Equal("scan", disk.GetProperty("args").GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Run_streams_phase_log_error_and_done()
    {
        // Argument names ignore case.
        var events = await RunAndStream("disk_check", new() { ["Drive"] = "d:" });
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "phase" && e.GetProperty("name").GetString() == "CHKDSK /scan");
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "log" && e.GetProperty("text").GetString() == "CHKDSK D: /scan done");
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "error" && e.GetProperty("text").GetString()!.Contains("chkdsk"));
        // "done" must be the last event in the stream, not just one of the events.
        var done = events[^1];
        Assert.Equal("done", done.GetProperty("type").GetString());
        Assert.Equal(1, done.GetProperty("exitCode").GetInt32());
        Assert.Equal(100, done.GetProperty("progress").GetInt32());
    }

    [Theory]
    [InlineData("app_uninstall", "programs", "", HttpStatusCode.BadRequest, "제거할 프로그램 이름(들)을 입력하세요.")]
    [InlineData("disk_check", "drive", "CD", HttpStatusCode.BadRequest, "invalid drive letter: CD")]
    [InlineData("no_such_cmd", "x", "y", HttpStatusCode.NotFound, "알 수 없는 명령: no_such_cmd")]
    [InlineData(" ", "x", "y", HttpStatusCode.BadRequest, "cmd required")]
    public async Task Run_refuses_with_the_refusers_own_text(string cmd, string key, string value, HttpStatusCode code, string error)
    {
        var res = await _client.PostAsJsonAsync("/run", new { cmd, args = new Dictionary<string, string> { [key] = value } });
        Assert.Equal(code, res.StatusCode);
        Assert.Equal(error, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Stream_of_an_unknown_run_is_404()
        => Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/stream/none")).StatusCode);

    [Fact]
    public async Task Dashboard_is_served_at_root()
    {
        var html = await _client.GetStringAsync("/");
        Assert.Contains("/commands", html);
        Assert.Contains("/stream/", html);
    }

    [Fact]
    public async Task Shutdown_stops_the_host()
    {
        // This test gets its own host because stopping the shared fixture host would break every
        // other test in the class.
        using var factory = _factory.WithWebHostBuilder(_ => { });
        var client = factory.CreateClient();
        var stopping = factory.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/shutdown", null)).StatusCode);
        // ApplicationStopping may be signalled after the OK response arrives, so this polls for up
        // to about 5 s.
        for (var i = 0; i < 50 && !stopping.IsCancellationRequested; i++) await Task.Delay(100);
        Assert.True(stopping.IsCancellationRequested);
    }

    private async Task<List<JsonElement>> RunAndStream(string cmd, Dictionary<string, string> args)
    {
        var res = await _client.PostAsJsonAsync("/run", new { cmd, args });
        var runId = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("runId").GetString();
        using var reader = new StreamReader(await _client.GetStreamAsync("/stream/" + runId));
        var events = new List<JsonElement>();
        // The loop ends only when the server closes the stream, so the last event collected is the
        // final one sent.
        while (await reader.ReadLineAsync() is { } line)
            if (line.StartsWith("data: ")) events.Add(JsonSerializer.Deserialize<JsonElement>(line[6..]));
        return events;
    }

    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Log calls can arrive from host threads while the test reads, hence a concurrent queue.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new();
        /// <summary>
        /// Every category shares this one instance, so all lines land in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
