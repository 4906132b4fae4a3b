using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Chat;

namespace Ixrito.Chat.Storage;


/// <summary>
/// Folds a chat transcript into a persisted chat session.
/// </summary>
public sealed class ChatSessionRecorder
{
    private readonly IChatStore _store;
    private readonly Func<DateTime> _clock;
    private ChatSessionData? _current;

    public ChatSessionRecorder(IChatStore local, Func<DateTime>? clock = null)
    {
        _store = local;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>The session currently being filled, or null when none has been recorded.</summary>
    public string? SessionId => _current?.Id;

    /// <summary>The project new sessions are filed under, or <c>null</c> for no
    /// project. Settable so the controller can re-point the recorder when the
    /// user picks another project; has no effect on an already-loaded session,
    /// since each session carries its own ProjectId.</summary>
    public string? ProjectId { get; set; }

    /// <summary>The agent stamped onto saved sessions, or <c>null</c> for the
    /// default chat agent.</summary>
    public string? AgentId { get; set; }

    /// <summary>
    /// Resume appending to an existing session instead of starting a fresh one.
    /// The caller hands over a session it loaded from the store.
    /// </summary>
    public void Resume(ChatSessionData session) => _current = session;

    /// <summary>
    /// Persist the latest transcript. Creates the session on the first call so a
    /// chat that never sends anything leaves no trace on disk.
    /// </summary>
    public async Task RecordAsync(string? model, IReadOnlyList<ChatMessage> transcript, CancellationToken ct)
    {
        // An empty transcript never creates or touches a session, so opening a chat and sending
        // nothing writes no file.
        if (transcript.Count == 0) { return; }

        var now = _clock();
        // A new session takes its id from a fresh GUID in "n" format and is filed under the
        // current ProjectId; a resumed one keeps its own project and only swaps transcript and
        // model.
        _current = _current is null
            ? ChatSessionData.Create(Guid.NewGuid().ToString("n"), model, transcript, now) with { ProjectId = ProjectId }
            : _current.WithTranscript(transcript, now) with { Model = model };
        // The agent is stamped on every save, so changing AgentId mid-chat retags the whole
        // session on the next message.
        _current = _current.WithAgent(AgentId, now);

        // The session is saved in full each time, not appended, so each call rewrites it with the
        // latest transcript.
        await _store.SaveSessionAsync(_current, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Load the first session the store lists, or <c>null</c> when there is none.
    /// Used to restore the last conversation on start.
    /// </summary>
    public static async Task<ChatSessionData?> LoadLatestAsync(IChatStore local, CancellationToken ct)
    {
        var sessions = await local.ListSessionsAsync(ct).ConfigureAwait(false);
        // Relies on the store listing its newest session first; only that one is loaded in full.
        return sessions.Count == 0 ? null : await local.LoadSessionAsync(sessions[0].Id, ct).ConfigureAwait(false);
    }
}
