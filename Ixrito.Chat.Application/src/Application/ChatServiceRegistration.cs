using Ixrito.Chat.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Chat.Application
{
    public static class ChatServiceRegistration
    {
        /// <summary>
        /// Registers the agent services against whatever <see cref="IChatStore"/> and
        /// <see cref="ISparkSync"/> the platform registered, as singletons.
        /// </summary>
        public static IServiceCollection AddChatServices(this IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);
            // TryAdd throughout: a registration the host made earlier wins and is not replaced.
            services.TryAddSingleton(TimeProvider.System);
            // Defaults — a host that registers no probe or launcher of its own still resolves.
            services.TryAddSingleton<IRunnerProbe>(NoRunnerProbe.Instance);
            services.TryAddSingleton<IRunLauncher>(NoRunLauncher.Instance);
            // Singletons share one TimeProvider, store and sync for the whole process.
            services.TryAddSingleton<AgentService>();
            services.TryAddSingleton<SessionService>();
            services.TryAddSingleton<ProjectService>();
            services.TryAddSingleton<SettingsMaintenanceService>();
            services.TryAddSingleton<SettingsService>();
            services.TryAddSingleton<RunService>();
            services.TryAddSingleton<HomeService>();
            services.TryAddSingleton<RunnerRegistry>();
            services.TryAddSingleton<ScheduleService>();
            services.TryAddSingleton<WorkflowService>();
            return services;
        }
    }
}
