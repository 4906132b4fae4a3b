using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application
{
    public sealed partial class AgentService
    {
        private readonly IChatStore store;
        private readonly ISparkSync sync;
        private readonly TimeProvider _clock;
        public AgentService(IChatStore store, ISparkSync sync, TimeProvider clock) { this.store = store; this.sync = sync; _clock = clock; }
        /// <summary>
        /// Every local write is followed by a sync so the remote sees it; the save must come first
        /// or the sync would push the old state.
        /// </summary>
        public async Task CommitAsync(ChatAgentData agent, CancellationToken ct)
        {
            await store.SaveAgentAsync(agent, ct);
            await sync.SyncAsync(ct);
        }

        /// <summary>
        /// First-run catalog seeding. Runs only on an EMPTY library: seeds replace nothing the
        /// user wrote, and an id deleted once (kind "agent" tombstone) is never
        /// resurrected. Idempotent: an already-seeded library is a no-op.
        /// </summary>
        public async Task<int> SeedAsync(IReadOnlyList<ChatSeedAgent> seeds, IAgentToolCatalog catalog, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(seeds);
            if (seeds.Count == 0) return 0;

            // Sync before the emptiness check so agents and tombstones that exist only remotely
            // count; otherwise a second device would reseed a library the user already has.
            await sync.SyncAsync(ct);
            if ((await store.ListAgentsAsync(ct)).Count > 0) return 0;

            var tombs = await store.ListTombstonesAsync(ct);
            // Ordinal comparison: ids are matched exactly, never case-folded.
            var deleted = tombs.Where(t => t.Kind == "agent").Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            var contributed = catalog?.ContributedGrants ?? Array.Empty<ChatToolGrant>();
            // A seed is offered every built-in and contributed tool by name; the user still
            // enables each one.
            var offered = ChatToolPolicy.Catalog.Concat(contributed).Select(g => g.Name).ToList(); // whole catalog, user-enable
            var offeredModules = catalog?.Modules.Select(m => m.ModuleId).ToList() ?? new List<string>(); // every declared module

            int written = 0;
            // Duplicate seed ids collapse to the first occurrence, so a repeated id is written
            // once and counted once.
            foreach (var seed in seeds.DistinctBy(s => s.Id))
            {
                if (deleted.Contains(seed.Id)) continue;
                var draft = new AgentDraft(seed.Name, seed.Instructions, "", false, false, offered, Array.Empty<string>(), null,
                                           Array.Empty<string>(), contributed, offeredModules, seed.ModuleTools);
                var prep = Prepare(draft, ChatAgentData.Create(seed.Id, seed.Name, ChatSeedAgent.Stamp));
                // A seed that fails Prepare aborts the whole run; seeds already committed before
                // it stay saved.
                if (prep.Agent is not { } agent)
                    throw new InvalidOperationException($"seed agent '{seed.Id}' is invalid: {prep.Error}");
                // The fixed seed stamp, rather than the clock, lets any later user edit carry a
                // newer UpdatedUtc than the seed.
                await CommitAsync(agent with { UpdatedUtc = ChatSeedAgent.Stamp }, ct);
                written++;
            }
            return written;
        }

        public async Task DeleteAsync(string agentId, CancellationToken ct = default)
        {
            // Local delete, then remote delete, then sync; reversing the last two could pull the
            // agent back before the remote knows it is gone.
            await store.DeleteAgentAsync(agentId, ct);
            await sync.DeleteAgentRemoteAsync(agentId, ct);
            await sync.SyncAsync(ct);   // pull the deletion's tombstone locally
        }

        /// <summary>
        /// Flips an agent's lifecycle — disabling is the reversible alternative to
        /// deleting. Returns the changed agent, or null when the id is unknown.
        /// </summary>
        public async Task<ChatAgentData> SetEnabledAsync(string agentId, bool enabled, CancellationToken ct = default)
        {
            var all = await store.ListAgentsAsync(ct);
            var agent = all.FirstOrDefault(a => a.Id == agentId);
            if (agent is null) return null;
            // Asking for the current state writes nothing and triggers no sync.
            if (agent.Enabled == enabled) return agent;
            // Only an actual change gets a new UpdatedUtc.
            var next = agent with { Enabled = enabled, UpdatedUtc = _clock.GetUtcNow().UtcDateTime };
            await CommitAsync(next, ct);
            return next;
        }

        /// <summary>
        /// Copies an agent into a NEW, separate identity with a fresh id, saves it
        /// locally and then syncs.
        /// </summary>
        public Task<ChatAgentData> DuplicateAsync(ChatAgentData source, IEnumerable<string> takenNames, CancellationToken ct)
            => DuplicateAsync(source, takenNames, Array.Empty<ChatToolGrant>(), ct);

        /// <summary>Plugin-aware duplicate: the contributed grants are passed along to the copy.</summary>
        public async Task<ChatAgentData> DuplicateAsync(ChatAgentData source, IEnumerable<string> takenNames,
                                                        IReadOnlyList<ChatToolGrant> contributed, CancellationToken ct = default)
        {
            // A fresh GUID in "n" form (32 hex digits, no dashes) gives the copy its own identity,
            // so syncing never merges it with the source.
            var copy = AgentDuplicate.Of(source, takenNames, Guid.NewGuid().ToString("n"), _clock.GetUtcNow().UtcDateTime, contributed);
            await store.SaveAgentAsync(copy, ct);
            await sync.SyncAsync(ct);   // push after the write, same as CommitAsync
            return copy;
        }

        /// <summary>
        /// Sets (or clears, with <c>isDefault == false</c>) the Project's
        /// <see cref="ChatProjectData.DefaultAgentId"/> — which agent a new chat in this
        /// project starts as. Returns the updated Project, or null if no such Project exists.
        /// </summary>
        public async Task<ChatProjectData> SetDefaultAgentAsync(string projectId, string agentId, bool isDefault, CancellationToken ct = default)
        {
            var project = (await store.ListProjectsAsync(ct)).FirstOrDefault(p => p.Id == projectId);
            if (project is null) return null;

            // Clearing only removes the default when it is this agent; clearing a different agent
            // leaves the existing default in place.
            var nextDefault = isDefault ? agentId : (project.DefaultAgentId == agentId ? null : project.DefaultAgentId);
            // No change means no save and no sync.
            if (nextDefault == project.DefaultAgentId) return project;   // already the requested state

            var updated = project with { DefaultAgentId = nextDefault, UpdatedUtc = _clock.GetUtcNow().UtcDateTime };
            await store.SaveProjectAsync(updated, ct);
            await sync.SyncAsync(ct);
            return updated;
        }
    }
}
