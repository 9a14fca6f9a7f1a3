/*
 * A hosted background service that logs the current time at Information level about once a second
 * until shutdown.
 */
namespace Vallaza.Agent.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;

    public Worker(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
            }
            // Passing stoppingToken makes shutdown cancel the delay immediately instead of waiting
            // out the second.
            await Task.Delay(1000, stoppingToken);
        }
    }
}
