using Ixrito.Chat.Application;

namespace Ixrito.Chat;

/// <summary>
/// The one place that says which tools the chat may mount: the built-in catalog of host tools,
/// which of them a new install offers, which are read-only, and how the app-wide defaults, an
/// agent's own grants and the tools modules contribute combine into what actually mounts.
/// The settings page, the agent editor, the tool assembly and the workflow validator all ask
/// here, so they cannot answer differently.
/// </summary>
public static class ChatToolPolicy
{
    /// <summary>The risk of a tool that only reads.</summary>
    public const string ReadOnly = "read-only";

    /// <summary>The risk of a tool that writes.</summary>
    public const string ReadWrite = "rw";

    /// <summary>
    /// The host's own tools, in the order the settings page lists them: the linked-folder tools,
    /// the project-document tools, the documentation search and the solution's read tools.
    /// </summary>
    public static IReadOnlyList<ChatToolGrant> Catalog { get; } =
    [
        new("list_files", ReadOnly, DefaultEnabled: true),
        new("read_file", ReadOnly, DefaultEnabled: true),
        new("write_file", ReadWrite, DefaultEnabled: true, ApprovalQuestion: "Write to a linked folder — allow write_file?"),
        new("list_documents", ReadOnly, DefaultEnabled: true),
        new("read_document", ReadOnly, DefaultEnabled: true),
        new("search_toolkit_docs", ReadOnly, DefaultEnabled: true),
        new("describe_solution", ReadOnly, DefaultEnabled: true),
        new("render_form", ReadOnly, DefaultEnabled: true),
    ];

    /// <summary>The catalog tools a new install has switched on.</summary>
    public static IReadOnlyList<string> DefaultEnabled { get; } =
        [.. Catalog.Where(g => g.DefaultEnabled).Select(g => g.Name)];

    /// <summary>The defaults with the contributed tools that declare themselves on by default.</summary>
    public static IReadOnlyList<string> DefaultEnabledWith(IReadOnlyList<ChatToolGrant> contributed) =>
        [.. DefaultEnabled.Concat(contributed.Where(g => g.DefaultEnabled).Select(g => g.Name)).Distinct()];

    /// <summary>
    /// Whether <paramref name="toolName"/> only reads, by the risk its grant declares. A name no
    /// grant covers is not read-only: what is not known is treated as a write.
    /// </summary>
    public static bool IsReadOnly(string toolName, IReadOnlyList<ChatToolGrant>? contributed = null) =>
        Grant(toolName, contributed ?? []) is { Risk: ReadOnly };

    /// <summary>
    /// The tools that mount for an agent: its explicit grants narrowed to the app-wide defaults
    /// (an agent can never widen past them), or the defaults alone when it has no grants of its
    /// own. Null defaults mean none were ever saved, so the built-in defaults apply.
    /// </summary>
    public static IReadOnlyList<string> Effective(
        IReadOnlyList<string>? enabledDefaults,
        IReadOnlyList<string>? agentGrants,
        IReadOnlyList<ChatToolGrant>? contributed = null)
    {
        var defaults = enabledDefaults ?? DefaultEnabledWith(contributed ?? []);
        return agentGrants is null
            ? defaults
            : [.. agentGrants.Where(defaults.Contains).Distinct()];
    }

    /// <summary>
    /// Whether a tool mounts under the <paramref name="enabled"/> set. A tool covered by a grant —
    /// the catalog's or a module's — mounts only when enabled; a tool no grant covers (one a
    /// solution server advertises) is not the grants' to withhold, and asks its own question.
    /// </summary>
    public static bool Mounts(string toolName, IReadOnlyList<string> enabled, IReadOnlyList<ChatToolGrant>? contributed = null) =>
        Grant(toolName, contributed ?? []) is null || enabled.Contains(toolName);

    /// <summary>
    /// The grants the settings page saves: the ones ticked among those it offered, plus every
    /// saved grant it did not offer (a module that is away today keeps its tools switched on).
    /// </summary>
    public static IReadOnlyList<string> KeepUnoffered(
        IReadOnlyList<string> enabled,
        IReadOnlyList<string> offered,
        IReadOnlyList<string>? saved) =>
        [.. enabled.Concat((saved ?? []).Where(name => !offered.Contains(name))).Distinct()];

    /// <summary>Every grant an agent can be given: the catalog, then what the modules contribute.</summary>
    public static IReadOnlyList<ChatToolGrant> AgentGrantOptions(IAgentToolCatalog? catalog) =>
        [.. Catalog, .. catalog?.ContributedGrants ?? []];

    private static ChatToolGrant? Grant(string toolName, IReadOnlyList<ChatToolGrant> contributed) =>
        Catalog.FirstOrDefault(g => g.Name == toolName) ?? contributed.FirstOrDefault(g => g.Name == toolName);
}
