/*
 * Lists, creates, commits, opens and deletes workflows in the chat store, calling SyncAsync right
 * after each write so the change goes to the replica. CommitAsync validates the document against a
 * resolver built from the current agents, workflows and tool grants, and refuses to save when any
 * problem has Error severity. CreateAsync does no validation but rejects a name that is already
 * taken. Each call reads the workflow list again instead of caching it, and a resolver holds the
 * lists as they were when it was built.
 */
using Ixrito.Chat.Storage;
using Ixrito.Workflows;

namespace Ixrito.Chat.Application;

/// <summary>
/// <c>WorkflowService</c> — workflow save owning the validation gate (tech §8.7,§12).
/// </summary>
public sealed class WorkflowService
{
    private readonly IChatStore _store;
    private readonly ISparkSync _sync;
    private readonly TimeProvider _clock;

    public WorkflowService(IChatStore store, ISparkSync sync, TimeProvider clock)
    {
        _store = store;
        _sync = sync;
        _clock = clock;
    }

    public Task<IReadOnlyList<WorkflowData>> ListAsync(CancellationToken ct)
        => _store.ListWorkflowsAsync(ct);

    public async Task<WorkflowSaveResult> CommitAsync(string? id, WorkflowDocument document, CancellationToken ct)
    {
        IReadOnlyList<WorkflowData> all = await _store.ListWorkflowsAsync(ct).ConfigureAwait(false);
        // A null id, or an id with no stored record, leaves existing null, so the save creates a
        // new record.
        WorkflowData? existing = id is null ? null : all.FirstOrDefault(w => w.Id == id);
        // The self id is passed only when the record already exists, so WorkflowExists reports the
        // workflow's own id as missing.
        IWorkflowReferenceResolver resolver = await ResolverAsync(existing?.Id, ct).ConfigureAwait(false);
        IReadOnlyList<WorkflowProblem> problems = WorkflowValidator.Validate(document, resolver);
        // Warnings never block. The first Error's message becomes the result message, and the full
        // problem list is still returned either way.
        WorkflowProblem? blocking = problems.FirstOrDefault(p => p.Severity == WorkflowSeverity.Error);
        if (blocking is not null)
            return new(null, blocking.Message, problems);

        DateTime now = _clock.GetUtcNow().UtcDateTime;
        // The existing id comes first, then the caller's id, then a new 32-hex-digit GUID. For
        // example, an id "abc" that is not stored gets saved as a new record under "abc".
        string targetId = existing?.Id ?? (id ?? Guid.NewGuid().ToString("n"));
        // CreatedUtc is kept from the existing record, so an edit only moves the second timestamp.
        // A new record gets now for both.
        WorkflowData workflow = new(targetId, document.Name, WorkflowJson.Serialize(document), existing?.CreatedUtc ?? now, now)
        {
            Description = document.Description
        };
        await _store.SaveWorkflowAsync(workflow, ct).ConfigureAwait(false);
        // If SyncAsync throws, the local save has already happened and the exception still reaches
        // the caller.
        await _sync.SyncAsync(ct).ConfigureAwait(false);
        return new(workflow, null, problems);
    }

    /// <summary>Create never overwrites by name: a name that already exists is reported, not replaced.</summary>
    public async Task<WorkflowSaveResult> CreateAsync(WorkflowDocument document, CancellationToken ct)
    {
        // The ordinal comparison ignores case, so "Daily Report" clashes with a stored "daily
        // report", and the message uses the stored spelling.
        WorkflowData? clash = (await _store.ListWorkflowsAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(w => string.Equals(w.Name, document.Name, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
            return new(null, "A workflow named '" + clash.Name + "' already exists.", []);

        DateTime now = _clock.GetUtcNow().UtcDateTime;
        WorkflowData workflow = new(Guid.NewGuid().ToString("n"), document.Name, WorkflowJson.Serialize(document), now, now)
        {
            Description = document.Description
        };
        await _store.SaveWorkflowAsync(workflow, ct).ConfigureAwait(false);
        await _sync.SyncAsync(ct).ConfigureAwait(false);
        return new(workflow, null, []);
    }

    public async Task<WorkflowDocument?> OpenAsync(string id, CancellationToken ct)
    {
        // An id with no exact match returns null, the same result as an unreadable record.
        WorkflowData? workflow = (await _store.ListWorkflowsAsync(ct).ConfigureAwait(false)).FirstOrDefault(w => w.Id == id);
        if (workflow is null)
            return null;
        try
        {
            return WorkflowJson.Deserialize(workflow.Document);
        }
        catch (System.Text.Json.JsonException)
        {
            // An unreadable record must not leave Open stuck — treat it as missing.
            return null;
        }
    }

    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        await _store.DeleteWorkflowAsync(id, ct).ConfigureAwait(false);
        await _sync.SyncAsync(ct).ConfigureAwait(false);
    }

    public async Task<IWorkflowReferenceResolver> ResolverAsync(string? selfId, CancellationToken ct)
    {
        IReadOnlyList<ChatAgentData> agents = await _store.ListAgentsAsync(ct).ConfigureAwait(false);
        IReadOnlyList<WorkflowData> workflows = await _store.ListWorkflowsAsync(ct).ConfigureAwait(false);
        ChatSettingsData? settings = await _store.LoadSettingsAsync(ct).ConfigureAwait(false); // M4: no-grant resolves per-tool defaults, not none
        // With no settings, the grant list is null, and each tool falls back to its default.
        return new StoreReferences(agents, workflows, selfId, settings?.EnabledToolGrants);
    }

    private sealed class StoreReferences : IWorkflowReferenceResolver
    {
        private readonly IReadOnlyList<ChatAgentData> _agents;
        private readonly IReadOnlyList<WorkflowData> _workflows;
        private readonly string? _selfId;
        private readonly IReadOnlyList<string>? _enabledDefaults;

        public StoreReferences(IReadOnlyList<ChatAgentData> agents, IReadOnlyList<WorkflowData> workflows, string? selfId, IReadOnlyList<string>? enabledDefaults)
        {
            _agents = agents;
            _workflows = workflows;
            _selfId = selfId;
            _enabledDefaults = enabledDefaults;
        }

        /// <summary>
        /// An agent that exists but is disabled counts as absent.
        /// </summary>
        public bool AgentExists(string agentId) => _agents.Any(a => a.Id == agentId && a.Enabled);

        // Through one shared resolution — the Launcher, the chat and the workflow tool must answer the same.
        public bool ToolMounts(string toolName) => ChatToolPolicy.Mounts(toolName, ChatToolPolicy.Effective(_enabledDefaults, null));

        public bool WorkflowExists(string workflowId) => workflowId != _selfId && _workflows.Any(w => w.Id == workflowId);
    }
}
