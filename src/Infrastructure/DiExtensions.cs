using Microsoft.Extensions.DependencyInjection;
using Vallaza.Agent.Service.Commands;

namespace Vallaza.Agent.Service.Infrastructure;

public static class DiExtensions
{
    /// <summary>
    /// CommandRegistry receives every ICommand registered here, so each new command needs its own
    /// ICommand registration.
    /// </summary>
    public static IServiceCollection AddAgentCore(this IServiceCollection services)
    {
        services.AddSingleton<CommandRunner>();
        services.AddSingleton<HardwareReader>(); 

        // 명령 핸들러 등록
        services.AddSingleton<ICommand, DiskCheckCommand>();

        // 레지스트리도 DI로 제공(Commands 묶음)
        services.AddSingleton<CommandRegistry>();
        return services;
    }
}
