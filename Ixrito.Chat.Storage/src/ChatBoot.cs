using Ixrito.Application;
using Ixrito.Chat.Application;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Chat's lifecycle, as a module-boot contract.
///
/// Its one seed step (<see cref="ChatBoot.AgentsStep"/>) seeds the agent catalogue; a deployment
/// that names no seed agents reports nothing.
/// </summary>
public sealed class ChatBoot : IModuleBoot
{
    private readonly IReadOnlyList<ChatSeedAgent> _seeds;

    public const string Agents = "agents";

    public ChatBoot(IEnumerable<ChatSeedAgent> seeds, IServiceProvider services)
    {
        // Copied once so the empty check and the seeding call see the same list.
        _seeds = seeds.ToList();
        _services = services;
    }

    private readonly IServiceProvider _services;

    public string Module => ChatStorageRegistration.Module;

    public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>The named phase that seeds the agent catalogue.</summary>
    public const string AgentsStep = "agents";

    public IReadOnlyList<SeedStep> SeedSteps =>
    [
        new(AgentsStep, SeedAndReportAsync, true),
    ];

    public async Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default)
    {
        // Returns before resolving AgentService, so a deployment with no seed agents boots without
        // Chat's module composed.
        if (_seeds.Count == 0)
            return SeedReport.Nothing;

        // GetService rather than GetRequiredService, so a missing module fails with a message
        // naming AddChatModule.
        var agents = _services.GetService<AgentService>()
            ?? throw new InvalidOperationException(
                "Chat's seed agents were named, but Chat's module is not composed — call AddChatModule as well as AddChatStorage.");

        // The tool catalogue is optional and is passed as null when unregistered.
        var seeded = await agents.SeedAsync(_seeds, _services.GetService<IAgentToolCatalog>(), ct).ConfigureAwait(false);
        return SeedReport.Of((AgentsStep, seeded));
    }
}
