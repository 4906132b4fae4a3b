using Ixrito.Application;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Dashboard;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Application.Reporting;
using Ixrito.Communications.Application.Worker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Ixrito.Communications.Application;

/// <summary>
/// Registers the communications services over the stores a storage registration supplies
/// (<see cref="IMessageStore"/>, <see cref="IChannelStore"/>, <see cref="ISettingsStore"/>,
/// <see cref="IReplyStore"/>) and the transport and poller it may supply.
/// </summary>
/// <remarks>
/// Registration is <c>TryAdd</c>, so calling it twice registers once and an embedder's own
/// registrations made first are kept. A host with no <see cref="IMessageTransport"/> gets
/// <see cref="NoTransport"/>; a host with no <see cref="ISecretStore"/> gets <see cref="NoSecretStore"/>;
/// a host with no <see cref="IMailboxPoller"/> runs the worker without inbound polling.
/// </remarks>
public static class CommunicationsServiceRegistration
{
    public static IServiceCollection AddCommunicationsServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<ISecretStore, NoSecretStore>();

        services.TryAddSingleton(sp => new DispatchService(
            sp.GetRequiredService<IMessageStore>(),
            sp.GetRequiredService<IChannelStore>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetService<IMessageTransport>() ?? new NoTransport(),
            Clock(sp),
            sp.GetService<IOperatorIdentity>(),
            sp.GetService<ILogger<DispatchService>>()));
        // The dispatcher modules file through is the one DispatchService the worker sends with.
        services.TryAddSingleton<IMessageDispatcher>(sp => sp.GetRequiredService<DispatchService>());

        services.TryAddSingleton(sp => new ChannelService(
            sp.GetRequiredService<IChannelStore>(),
            sp.GetService<ISecretStore>(),
            sp.GetService<IMessageTransport>(),
            sp.GetService<IMailboxPoller>(),
            Clock(sp)));
        services.TryAddSingleton(sp => new InboundService(
            sp.GetRequiredService<IMailboxPoller>(),
            sp.GetRequiredService<IReplyStore>(),
            Clock(sp)));
        services.TryAddSingleton(sp => new OverviewService(sp.GetRequiredService<IMessageStore>(), Clock(sp)));
        services.TryAddSingleton(sp => new MessageLogService(sp.GetRequiredService<IMessageStore>()));
        services.TryAddSingleton(sp => new ReportingService(sp.GetRequiredService<IMessageStore>(), Clock(sp)));

        // The worker: one pass sends a batch of due messages and polls the mailbox; the host runs
        // passes on the options' cadence (SendEvery, PollEvery).
        services.TryAddSingleton(_ => CommunicationsWorkerOptions.FromEnvironment());
        services.TryAddSingleton(sp => new WorkerPass(
            sp.GetRequiredService<DispatchService>(),
            sp.GetService<IMailboxPoller>() is null || sp.GetService<IReplyStore>() is null
                ? null
                : sp.GetRequiredService<InboundService>(),
            sp.GetRequiredService<IChannelStore>(),
            sp.GetRequiredService<CommunicationsWorkerOptions>().Batch,
            sp.GetService<IWorkerFaultSink>()));

        return services;
    }

    private static TimeProvider Clock(IServiceProvider sp) => sp.GetService<TimeProvider>() ?? TimeProvider.System;
}
