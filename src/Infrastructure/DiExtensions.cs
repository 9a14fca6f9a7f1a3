/*
 * Registers the agent's core services in the dependency-injection container, all as singletons.
 * These are the runner, the hardware reader, every command handler under the ICommand interface,
 * and the registry that gathers those handlers.
 */
using Microsoft.Extensions.DependencyInjection;
using Vallaza.Agent.Service.Commands;

namespace Vallaza.Agent.Service.Infrastructure;

public static class DiExtensions
{
    public static IServiceCollection AddAgentCore(this IServiceCollection services)
    {
        services.AddSingleton<CommandRunner>();
        services.AddSingleton<HardwareReader>(); 

        // 명령 핸들러 등록
        services.AddSingleton<ICommand, AppUninstallCommand>();
        // Registering many implementations under ICommand lets the container hand all of them to
        // CommandRegistry's constructor as IEnumerable<ICommand>. Each handler needs a distinct
        // Name, or building the registry throws.
        services.AddSingleton<ICommand, CleanupComponentsCommand>();
        services.AddSingleton<ICommand, CleanupDeliveryCommand>();
        services.AddSingleton<ICommand, CleanupTempCommand>();
        services.AddSingleton<ICommand, CleanupWindowsOldCommand>();
        services.AddSingleton<ICommand, CleanupWuCacheCommand>();
        services.AddSingleton<ICommand, DiscordReinstallCommand>();
        services.AddSingleton<ICommand, DiskCheckCommand>();
        services.AddSingleton<ICommand, DriverScanCommand>();
        services.AddSingleton<ICommand, MzkDownloadCommand>();
        services.AddSingleton<ICommand, SecurityAllowCommand>();
        services.AddSingleton<ICommand, SecurityBlockCommand>();
        services.AddSingleton<ICommand, SmbFixCommand>();
        services.AddSingleton<ICommand, StorageOptimizeCommand>();
        services.AddSingleton<ICommand, StorageTrimAllCommand>();
        services.AddSingleton<ICommand, StoreCacheResetCommand>();
        services.AddSingleton<ICommand, SysinfoReportCommand>();
        services.AddSingleton<ICommand, Win11HideMoreOptionsCommand>();
        services.AddSingleton<ICommand, Win11ShowMoreOptionsCommand>();
        services.AddSingleton<ICommand, WinRepairBasicCommand>();
        // As singletons, these handler instances are the same objects the registry holds for the
        // life of the container.
        services.AddSingleton<ICommand, WuResetCommand>();

        // 레지스트리도 DI로 제공(Commands 묶음)
        services.AddSingleton<CommandRegistry>();
        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
