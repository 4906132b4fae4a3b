using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// Thrown by the editor hook when a party's own editors are not composed in
/// this host.
/// </summary>
public sealed class PartyEditorsUnavailableException(string message) : Exception(message);

/// <summary>
/// The hook's answer while party administration is composed out: it refuses
/// every open with the module's own words, and the host shows them where a
/// read failure lands.
/// </summary>
public sealed class NoPartyEditors : IPartyEditors
{
    public const string Refusal = "Governed by Ixrito Accounting — its editors are not composed in this host.";

    /// <summary>One shared hook — it holds no state to conflict on.</summary>
    public static NoPartyEditors Instance { get; } = new();

    public Task<IPartyEditor> OrganizationAsync(string? id = null, CancellationToken ct = default)
        => Task.FromException<IPartyEditor>(new PartyEditorsUnavailableException(Refusal));

    public Task<IPartyEditor> ContactAsync(string? id = null, CancellationToken ct = default)
        => Task.FromException<IPartyEditor>(new PartyEditorsUnavailableException(Refusal));
}

/// <summary>
/// The one way a party's own editor is opened from a list.
///
/// <para>Opening awaits the hook, then shows the editor and loads it. A
/// refusal is handed to the caller and the editor is never shown. Closing
/// returns to the list, and a save made before closing is handed on so the
/// list can show it.</para>
/// </summary>
public sealed class PartyEditorHost(Action<UiElement?> show, Action<Task> track,
    FrameDispatcher? ui = null)
{
    private readonly Action<UiElement?> _show = show ?? throw new ArgumentNullException(nameof(show));
    private readonly Action<Task> _track = track ?? throw new ArgumentNullException(nameof(track));

    public IPartyEditor? Current { get; private set; }

    /// <summary>
    /// Opens the page the hook returns. <paramref name="refused"/> is told
    /// when the hook refuses; <paramref name="saved"/> is given the id of a
    /// save made before the editor closed.
    /// </summary>
    public async Task OpenAsync(Func<Task<IPartyEditor>> open, UiElement list,
        Action<string> refused, Func<string, Task> saved)
    {
        ArgumentNullException.ThrowIfNull(open);
        IPartyEditor editor;
        try
        {
            editor = await open().ConfigureAwait(false);
        }
        // While party administration is composed out the hook refuses every
        // open; the refusal lands where a read failure lands.
        catch (Exception ex) when (ex is PartyEditorsUnavailableException
            || ex is KeyNotFoundException)
        {
            // Back on the frame before the caller's refusal handler touches the page.
            await FrameSwitch.SwitchTo(ui);
            refused.Invoke(ex.Message);
            return;
        }
        await FrameSwitch.SwitchTo(ui);
        string? savedId = null;
        editor.Working += _track;
        // Only the last save's id is kept; it is acted on at close so the list refreshes once.
        editor.Saved += id => savedId = id;
        editor.Closed += () =>
        {
            // Current is cleared before the list is shown again, so nothing treats the closed
            // editor as still open.
            Current = null;
            _show(list);
            // A save committed before the editor closed: the list it
            // returns to must show it.
            if (savedId is { } id)
            {
                // The refresh after a save is tracked like any other work instead of being awaited
                // inside the close handler.
                _track(saved(id));
            }
        };
        // Handlers are wired before the editor is shown and loaded, so no event raised by Load is
        // missed.
        Current = editor;
        _show(editor.Page);
        editor.Load();
    }
}
