namespace Ixrito.Chat.Application;

/// <summary>Apps with no remote replica (Ixrito.Chat passes no probe): connecting always reports not configured.</summary>
public sealed class NoStorageProbe : IStorageProbe
{
    /// <summary>
    /// Shared single instance; the private constructor keeps it the only one.
    /// </summary>
    public static readonly NoStorageProbe Instance = new();

    private NoStorageProbe()
    {
    }

    /// <summary>
    /// Ignores the connection string and never fails, so callers always get a completed result
    /// whose first value is false.
    /// </summary>
    public Task<StorageProbeResult> ProbeAsync(string connectionString, CancellationToken ct)
        => Task.FromResult(new StorageProbeResult(false, "this app has no storage probe"));
}

/// <summary><c>StorageStatusText</c>: the factual phrase for a status-bar label, one place so the chat, the browser and the workflow tool cannot word it differently. It <b>does not judge</b> — e.g. a failed first sync leaves everything untested, and the label must be able to say that.</summary>
public static class StorageStatusText
{
    /// <summary>No key and no local replica — local-only configuration is legitimate, said factually.</summary>
    public const string NothingConfigured = "· nothing configured to test";

    /// <summary>
    /// Fixed phrases carry their own leading dot so they line up with the text built by For.
    /// </summary>
    public const string Isolated = "· isolated data directory — remote disabled";
    public const string Testing = "· testing…";

    /// <summary>The probe already words every factual outcome, so this only prefixes the dot.</summary>
    public static string For(StorageProbeResult result) => "· " + result.Detail;
}

/// <summary>
/// <c>WorkflowHistory</c> — a bounded undo/redo stack of workflow snapshots for the editor (§8.7), not just Undo/Redo (D2026080275).
/// Rapid coalescible edits merge into one snapshot, typing does not flood history, and a change after an undo discards the redo branch.
/// </summary>
public sealed class WorkflowHistory
{
    /// <summary>
    /// Snapshots run oldest to newest; _index points at the one shown, and -1 means nothing
    /// recorded yet.
    /// </summary>
    private readonly List<string> _snapshots = [];
    private int _index = -1;
    /// <summary>
    /// The snapshot last marked saved; IsDirty compares it with Current by string value, so undoing
    /// back to it clears dirty.
    /// </summary>
    private string? _saved;
    /// <summary>Null after Init, Undo or Redo, so the next coalescible key always snapshots fresh.</summary>
    private string? _lastCoalesceKey;

    /// <summary>
    /// With Limit 100, the 101st distinct snapshot pushes out the first one and _index stays on the
    /// newest.
    /// </summary>
    public const int Limit = 100;

    public bool CanUndo => _index > 0;
    public bool CanRedo => _index >= 0 && _index < _snapshots.Count - 1;
    public string Current => _index < 0 ? "" : _snapshots[_index];
    public bool IsDirty => _index >= 0 && _saved != Current;
    public int Count => _snapshots.Count;

    public void Init(string snapshot)
    {
        _snapshots.Clear();
        _snapshots.Add(snapshot);
        _index = 0;
        _saved = snapshot;
        _lastCoalesceKey = null;
    }

    /// <param name="coalesceKey">e.g. <c>"node:{id}:{propertyKey}"</c>; empty = always snapshot on top.</param>
    public void Record(string snapshot, string coalesceKey)
    {
        // Recording before Init starts the history and marks that first snapshot as saved.
        if (_index < 0)
        {
            Init(snapshot); return;
        }

        // The redo branch is dropped even when the new snapshot then turns out to equal Current
        // and nothing is added.
        if (_index < _snapshots.Count - 1)
            _snapshots.RemoveRange(_index + 1, _snapshots.Count - _index - 1); // a change after an undo drops the redo branch
        // An unchanged snapshot returns early, so the coalesce key is left as it was.
        if (snapshot == Current)
            return;
        // Merging overwrites the top entry in place, so undo goes back past the whole run of edits
        // to that field in one step.
        if (coalesceKey.Length > 0 && coalesceKey == _lastCoalesceKey)
            _snapshots[_index] = snapshot;                                     // rapid typing on one field merges, not floods
        else
        {
            _snapshots.Add(snapshot);
            _index++;
            if (_snapshots.Count > Limit)
            {
                _snapshots.RemoveAt(0);
                _index--;                                                      // bounded: the oldest snapshot is the part that drops
            }
        }
        // An empty key is stored too, but it can never match because the check above needs a
        // non-empty key.
        _lastCoalesceKey = coalesceKey;
    }

    public string? Undo()
    {
        if (!CanUndo) return null;
        _index--;
        _lastCoalesceKey = null;
        return Current;
    }

    public string? Redo()
    {
        if (!CanRedo) return null;
        _index++;
        _lastCoalesceKey = null;
        return Current;
    }

    public void MarkSaved() => _saved = Current;
}
