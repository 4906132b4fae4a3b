using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// One module's tick-box bulk delete, factored out — the engine and its VALUE
/// only, because the CONNECTION stays where it belongs: the grid raises
/// <see cref="MainView.BulkInvoked"/> with the ticked rows, this subscribes it,
/// shows the confirmation (the contract's <c>ticks.deleteConfirm</c>), and
/// <see cref="DeleteAsync"/> runs the module's own one-at-a-time path, then
/// clears the ticks.
/// </summary>
public sealed class BulkDelete
{
    /// <summary>
    /// A bulk action only confirms, and the delete path does not use _view to reach any service.
    /// </summary>
    private readonly MainView _view;
    private readonly Func<object, CancellationToken, Task> _deleteOne;
    private readonly Action<Task> _working;

    /// <param name="view">The module's MainView — the grid whose ticks are deleted.</param>
    /// <param name="deleteOne">
    /// The module's single-row delete: its service, then its own re-query.
    /// </param>
    /// <param name="working">How an async module's work is run (the page's).</param>
    public BulkDelete(MainView view, Func<object, CancellationToken, Task> deleteOne, Action<Task> working)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _deleteOne = deleteOne ?? throw new ArgumentNullException(nameof(deleteOne));
        _working = working ?? throw new ArgumentNullException(nameof(working));

        view.BulkInvoked += (name, rows) =>
        {
            // Only the "delete" bulk action is handled here; other bulk names pass through
            // untouched.
            if (name == "delete") Confirm(rows);
        };
    }

    /// <summary>
    /// The contract's ticks rule under a scene: a delete whose VALUE refuses
    /// greys (spec §5.11.1); every other action passes.
    /// </summary>
    public static bool Allows(IMainViewRecords records, object row, string action) => action != "delete" || records.Refusal(row, Probe) is null;

    /// <summary>The open confirmation; <c>null</c> once it is gone.</summary>
    public Dialog? Confirming { get; private set; }

    /// <summary>The confirmation's title for <paramref name="count"/> rows — the data the dialog shows.</summary>
    public string Title(int count) => (_view.Contract.Ticks.DeleteConfirm ?? "Delete {count} records?").Replace("{count}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>Confirm the delete of the ticked rows (spec §8.8.6).</summary>
    public Dialog Confirm(IReadOnlyList<object> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The ticked rows are copied when the dialog opens, so ticks changed while it is open do
        // not change what gets deleted.
        var set = rows.ToList();
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Subtle };
        var delete = new Button { Text = "Delete", Glyph = ModuleShell.GlyphFor("delete") };
        var dialog = new Dialog { Title = Title(set.Count), TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420 };

        cancel.Clicked += dialog.Close;
        delete.Clicked += () => _working(DeleteAsync(set, dialog));

        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);
        Confirming = dialog;
        _view.Scene?.ShowDialog(dialog, () => Confirming = null);
        return dialog;
    }

    /// <summary>
    /// Delete the rows, one at a time — the page's own single-row path (its
    /// delete, then re-query) — and clear the ticks at the end.
    /// </summary>
    public async Task DeleteAsync(IReadOnlyList<object> rows, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The dialog closes before any delete runs, so a refusal note from a row is not hidden
        // behind it.
        dialog?.Close();

        // Deletes run one after another, each with its own re-query. A refused row does not stop
        // the rest, but an exception does stop the loop and leaves the ticks in place.
        foreach (var row in rows.ToList()) await _deleteOne(row, ct).ConfigureAwait(true);
        // Once the loop ends the ticks are cleared, even for rows whose delete was refused.
        _view.List.ClearTicks();
    }

    /// <summary>
    /// The Subtle delete action with no refusals — what
    /// <see cref="Allows"/> and the button states probe a bulk row with.
    /// </summary>
    public static readonly MainViewAction Probe = new("delete", "Delete", null, "Subtle", false, true, true, null, null, []);
}
