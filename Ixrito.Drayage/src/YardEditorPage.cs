/*
 * Edits one yard record, or starts a new one when no row is passed in, on a form built from a JSON
 * contract with a name field, a place lookup and a Blocks collection. LoadAsync fetches the place
 * choices, switches to the Ui dispatcher, fills the picker, then loads the record's values through
 * Fill and refreshes the save state. The frame's save request runs SaveAsync and hands that task
 * to the Working event. A refusal, whether from the local block check or from the service, keeps
 * the page open and is shown as a save rule. A successful save raises Closed with true, and cancel
 * or back raises it with false.
 */
namespace Ixrito.Drayage;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

public sealed class YardEditorPage : Grid
{
    private readonly YardService _service;

    public YardEditorPage(YardService service, YardRow editing)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = editing;
        Form = RecordForm.Build(DrayageContracts.Form("yard.form.json"), editing == null);
        Form.Frame.RecordNoun = "yard";
        Form.Frame.ShowHeader(editing == null ? "New yard" : editing.Yard.Id + " · " + editing.Yard.Name,
            Form.Contract.Subline, editing == null ? "New" : $"{editing.Occupied} of {editing.Positions} occupied");
        // Derived cells for each block row: "holds" shows the block's label, and "positionIds"
        // shows the first and last position id, so block A with positions "12" reads PositionId(A,
        // 1) … PositionId(A, 12). An unparsable block, or a count that is missing, signed or below
        // 1, gives a dash, and any other column returns null.
        Blocks.Derive = (row, _, column) =>
        {
            switch (column.Key)
            {
                case "holds":
                    return Enum.TryParse<YardBlock>(row.GetValueOrDefault("block"), out var holdBlock) ? Yards.Label(holdBlock) : "—";
                case "positionIds":
                    return Enum.TryParse<YardBlock>(row.GetValueOrDefault("block"), out var block)
                           && int.TryParse(row.GetValueOrDefault("positions"), NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count >= 1
                        ? Yards.PositionId(block, 1) + " … " + Yards.PositionId(block, count) : "—";
                default:
                    return null;
            }
        };
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        // The save is not awaited here; its task goes to whoever listens on Working.
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0f;
        ColumnSpacing = 0f;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(Form.Frame.Root, row: 0, column: 0);
    }

    public FrameDispatcher Ui { get; set; }

    public event Action<bool> Closed;

    public event Action<Task> Working;

    public RecordForm Form { get; }

    public YardRow Editing { get; }

    public string Refusal { get; private set; }

    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    public LookupBox PlacePicker => Form.Field<LookupBox>("place");

    public TextBox Name => Form.Field<TextBox>("name");

    public CollectionTab Blocks => Form.Collection("Blocks");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var places = await _service.PlaceChoicesAsync(ct).ConfigureAwait(false);
        // Everything after this touches controls, so it runs on the Ui dispatcher once the service
        // call has returned.
        await FrameSwitch.SwitchTo(Ui);
        PlacePicker.Rows.Clear();
        // Each place row is keyed by its locode, the same value Fill puts into SelectedId and
        // SaveAsync sends as the place.
        PlacePicker.Rows.AddRange(places.Select(p => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["_id"] = p.Locode,
            ["locode"] = p.Locode,
            ["name"] = p.Name,
        }));
        Form.Frame.LoadRecord(Fill);
        Form.RefreshSave();
    }

    private void Fill()
    {
        var yard = Editing?.Yard;
        Name.Text = yard?.Name ?? "";
        // A null or empty locode leaves the picker with no selection, and SaveAsync then sends an
        // empty string.
        PlacePicker.SelectedId = yard is { PlaceLocode.Length: > 0 } ? yard.PlaceLocode : null;
        Blocks.Show((yard?.Blocks ?? Array.Empty<YardBlockSize>()).Select(b => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["block"] = b.Block.ToString(),
            ["positions"] = b.Positions.ToString(CultureInfo.InvariantCulture),
        }));
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // A row whose block fails to parse becomes enum value 0, and unparsable positions become
        // 0; only the positions fallback can reach the service, because the check below stops the
        // save for any unparsable block.
        var blocks = Blocks.Values.Select(r => new YardBlockSize(
            (YardBlock)(Enum.TryParse<YardBlock>(r.GetValueOrDefault("block"), out var b) ? (int)b : 0),
            int.TryParse(r.GetValueOrDefault("positions"), NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0)).ToList();
        var seen = Blocks.Values.Any(r => !Enum.TryParse<YardBlock>(r.GetValueOrDefault("block"), out _))
            ? "Each block appears once. Pick another letter or remove the row." : null;
        // When the local check fails, the service is not called and saved is null, with the
        // check's message as the refusal. A new yard is sent with an empty id and create set to
        // true.
        var (saved, refusal) = seen == null
            ? await _service.SaveAsync(new Yard(Editing?.Yard.Id ?? "", Name.Text, PlacePicker.SelectedId ?? "", blocks),
                create: Editing == null, ct).ConfigureAwait(false)
            : (null, seen);
        await FrameSwitch.SwitchTo(Ui);
        // A null saved covers both local and service refusals. Refusal keeps the text for callers,
        // and a null refusal is shown as an empty rule.
        if (saved == null)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal ?? "", true);
            return;
        }
        Refusal = null;
        // The refusal is cleared and the frame is marked saved before Closed(true), so listeners
        // see the page already in its saved state.
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public override void Layout()
    {
        // The frame is given the current width before the base grid lays out its single cell.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }
}
