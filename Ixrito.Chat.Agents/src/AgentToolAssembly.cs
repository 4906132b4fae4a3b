/*
 * Builds a tool catalog from the sources that report themselves available, giving one grant per
 * contributed tool and one module per source. Assemble merges the host tools with the tools of the
 * agent's modules and keeps only those the policy mounts. ComposedScope joins the scopes of the
 * same modules. A null agent selects every source, while an agent with null ModuleTools selects
 * none.
 */
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Agents;

/// <summary>
/// <see cref="IAgentToolCatalog"/> over the contributed sources.
/// </summary>
public sealed class AgentToolAssembly : IAgentToolCatalog
{
    private readonly IReadOnlyList<IAgentToolSource> _sources;

    public AgentToolAssembly(IReadOnlyList<IAgentToolSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // Unavailable sources are left out entirely.
        _sources = sources.Where(s => s.Available).ToList();

        var grants = new List<ChatToolGrant>();
        // Seeded with the built-in catalog names, so a contributed tool can never take a built-in
        // name; the default comparer makes the check case-sensitive.
        var taken = new HashSet<string>(ChatToolPolicy.Catalog.Select(t => t.Name));
        foreach (var source in _sources)
        {
            foreach (var d in source.Tools)
            {
                // One duplicate fails the whole constructor, so no partial catalog is ever built.
                if (!taken.Add(d.Name))
                    throw new InvalidOperationException(
                        $"Tool name '{d.Name}' (module '{source.ModuleId}') is already " +
                        "taken — by another source or by the built-in catalog. One name, one tool, one grant row.");
                grants.Add(new ChatToolGrant(d.Name, d.Risk, d.DefaultEnabled, false, source.ModuleId, d.ApprovalQuestion));
            }
        }
        ContributedGrants = grants;
        Modules = _sources.Select(s => new ChatToolModule(s.ModuleId, s.Scope)).ToList();
    }

    public IReadOnlyList<ChatToolModule> Modules { get; }

    public IReadOnlyList<ChatToolGrant> ContributedGrants { get; }

    /// <summary>
    /// The mount filter below covers host tools as well as contributed ones.
    /// </summary>
    public AgentTool[] Assemble(ChatAgentData? agent, IReadOnlyList<string> enabledDefaults, IReadOnlyList<AgentTool> hostTools)
    {
        // Contributed tools of the agent's modules go through the same mount gate
        // as every host tool.
        var contributed = _sources
            .Where(s => agent == null || (agent.ModuleTools ?? [])?.Contains(s.ModuleId) == true)
            .SelectMany(s => s.Tools)
            .Select(t => new AgentTool(t.Name, t.Description, t.Implementation, t.ApprovalQuestion));

        // The contributed grants pass into both the enabled set and the mount check, so a
        // contributed tool is judged by its own grant row.
        var enabled = AgentScope.MountedGrants(agent, enabledDefaults, ContributedGrants);
        return hostTools.Concat(contributed)
            .Where(t => ChatToolPolicy.Mounts(t.Name, enabled, ContributedGrants))
            .ToArray();
    }

    /// <summary>
    /// Blank scopes are skipped, so scopes "a", "" and "b" give "a; b".
    /// </summary>
    public string ComposedScope(ChatAgentData? agent) =>
        string.Join("; ", _sources
            .Where(s => agent == null || (agent.ModuleTools ?? [])?.Contains(s.ModuleId) == true)
            .Select(s => s.Scope)
            .Where(scope => !string.IsNullOrWhiteSpace(scope)));
}
