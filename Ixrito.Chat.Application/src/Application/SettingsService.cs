using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// Shipped settings preferences as an application service, so the settings page's
/// "remember selection immediately" behaviour is testable without Avalonia.
/// </summary>
public sealed class SettingsService
{
    private readonly IChatStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _latest;

    public SettingsService(IChatStore store) => _store = store;

    /// <summary>
    /// Persists immediately. Saves are fired per control change, so they can overlap.
    /// Two guards, both needed:
    /// <list type="bullet">
    /// <item>the semaphore keeps the store's writes from interleaving;</item>
    /// <item>the <see cref="_latest"/> stamp drops a save that lost the race, so the
    /// last control touched is the one that ends up on disk.</item>
    /// </list>
    /// </summary>
    public async Task SaveAsync(ChatSettingsData settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The stamp is taken before waiting, so issue order decides which save wins, not the order
        // in which the gate is granted.
        var mine = Interlocked.Increment(ref _latest);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the most recently issued save writes; earlier waiters return without error. If
            // the newest save is cancelled while waiting, nothing from that burst is written.
            if (mine != Interlocked.Read(in _latest))
            {
                return; // a newer save was issued while this one waited
            }
            await _store.SaveSettingsAsync(settings, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled store write does not block later saves.
            _gate.Release();
        }
    }
}
