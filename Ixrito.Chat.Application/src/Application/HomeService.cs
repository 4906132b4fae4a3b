using Ixrito.Chat.Storage;


namespace Ixrito.Chat.Application;

/// <summary>
/// Builds the home screen’s three columns — recent chats, projects, and who’s around — and tells an opening
/// window whether a run finished while it was shut.
///
/// All the titling, counting, dating, and “where it ran” bookkeeping lives here rather than in the page, so
/// the page only lays it out.
/// </summary>
public sealed class HomeService
{
    /// <summary>The caption read where no agent matches.</summary>
    public const string NoAgent = "No agent";

    /// <summary>
    /// The recent chats the home screen lists. Small on purpose: the list is a jumping-off point, not a place
    /// to browse.
    /// </summary>
    public const int PickUpCount = 5;

    private readonly IChatStore _store;
    private readonly TimeProvider _clock;

    public HomeService(IChatStore store, TimeProvider clock)
    {
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Loads the three columns together.
    /// </summary>
    public async Task<HomeColumns> ColumnsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ChatSessionHeader> sessions = await _store.ListSessionsAsync(ct);
        IReadOnlyList<ChatProjectData> projects = await _store.ListProjectsAsync(ct);
        IReadOnlyList<ChatAgentData> agents = await _store.ListAgentsAsync(ct);
        // The three lists are read one after another, not together, and all ages are measured
        // against this one instant so rows agree with each other.
        DateTime now = _clock.GetUtcNow().UtcDateTime;

        List<HomeSessionItem> recent = new();
        recent.AddRange(
            sessions.OrderByDescending(s => s.UpdatedUtc).Take(PickUpCount).Select(s => new HomeSessionItem(
                s.Id,
                string.IsNullOrWhiteSpace(s.Title) ? "Untitled chat" : s.Title,
                Join(ProjectName(projects, s.ProjectId), Ago(now - s.UpdatedUtc)))));

        List<HomeProjectItem> inside = new();
        inside.AddRange(
            projects.OrderBy(p => p.Name).Select(p => new HomeProjectItem(
                p.Id,
                p.Name,
                $"{sessions.Count(s => s.ProjectId == p.Id)} chats")));

        List<HomeAgentItem> team = new();
        team.AddRange(
            agents.OrderBy(a => a.Name).Select(a => new HomeAgentItem(a.Id, a.Name)));

        return new HomeColumns(recent, inside, team);
    }

    /// <summary>
    /// Runs still going plus those that finished while the window was shut — a reopened window reports them —
    /// plus the strip’s caption, resolved against the current agents and sessions.
    /// </summary>
    /// <param name="since">The recorded last activity, or <see langword="null"/> for a clean start.</param>
    public async Task<HomeAway> AwayAsync(DateTime? since, CancellationToken ct = default)
    {
        IReadOnlyList<AgentRunData> runs = await _store.ListRunsAsync(ct);
        List<AgentRunData> away = runs
            .Where(r => r.Status == AgentRunStatus.Running || (since is { } s && r.UpdatedUtc > s))
            .OrderByDescending(r => r.UpdatedUtc)
            .ToList();

        int still = away.Count(r => r.Status == AgentRunStatus.Running);
        // With nothing to report the caption is empty; one run reads "1 run", three with one
        // running read "3 runs · 1 still going".
        string caption = away.Count == 0
            ? ""
            : $"{away.Count} run{(away.Count == 1 ? "" : "s")}" + (still > 0 ? $" · {still} still going" : "");

        return new HomeAway(away, caption, await RunLookups.LoadAsync(_store, ct));
    }

    /// <summary>
    /// The name an agent is shown under, or <see cref="NoAgent"/> when none matches.
    /// </summary>
    /// <param name="agentId">The agent.</param>
    public async Task<string> AgentLabelAsync(string? agentId, CancellationToken ct = default)
    {
        IReadOnlyList<ChatAgentData> agents = await _store.ListAgentsAsync(ct);
        // A null id matches only an agent whose id is also null; otherwise it falls back to the
        // no-agent caption.
        return agents.FirstOrDefault(a => a.Id == agentId)?.Name ?? NoAgent;
    }

    /// <summary>
    /// A model caption the user chose, or <see langword="null"/> while it reads as “take what the provider named”.
    /// </summary>
    public static string? ExplicitModel(string caption) =>
        caption is { Length: > 0 } && !caption.StartsWith("no model", StringComparison.OrdinalIgnoreCase)
            ? caption
            : null;

    /// <summary>
    /// The caption a pane’s model reads as, named honestly.
    /// </summary>
    /// <param name="accounts">The endpoints configured, or <see langword="null"/>.</param>
    /// <param name="paneModel">The one the pane asked for.</param>
    public static string ModelCaption(IReadOnlyList<ProviderAccount>? accounts, string? paneModel)
    {
        // With no endpoints configured the pane's model is ignored entirely.
        if (accounts is not { Count: > 0 })
        {
            return "no models yet";
        }

        return paneModel is { Length: > 0 } chosen ? chosen : "no model";
    }

    /// <summary>
    /// The host of the active endpoint, for the home strip.
    /// </summary>
    public static string EndpointLabel(ChatSettingsData settings)
    {
        ProviderAccount? active = settings.Accounts?.FirstOrDefault(a => a.Id == settings.ActiveAccountId);
        return active is null
            ? ""
            : Uri.TryCreate(active.BaseUrl, UriKind.Absolute, out Uri? uri) ? uri.Host : active.BaseUrl;
    }

    /// <summary>
    /// Joins two segments with a middot, omitting whichever half is empty.
    /// </summary>
    public static string Join(string a, string b) =>
        a.Length == 0 ? b : b.Length == 0 ? a : $"{a} · {b}";

    /// <summary>
    /// How long ago an instant was, in the coarse terms a home row reads: minutes, hours, days.
    /// </summary>
    public static string Ago(TimeSpan span) =>
        span < TimeSpan.FromMinutes(1) ? "now"
        : span < TimeSpan.FromHours(1) ? $"{(int)span.TotalMinutes}m"
        : span < TimeSpan.FromDays(1) ? $"{(int)span.TotalHours}h"
        : span < TimeSpan.FromDays(2) ? "yesterday"
        : $"{(int)span.TotalDays} days";

    private static string ProjectName(
        IReadOnlyList<ChatProjectData> projects,
        string? id)
    {
        // An id with no matching project yields an empty name, which Join then drops.
        return id is null ? "" : projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";
    }
}
