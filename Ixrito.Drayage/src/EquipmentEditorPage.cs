using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The unit's own page: number, kind, pool, hire date, days on hire, per
/// diem, last inspection, return-by date and where it was last seen, plus
/// its status and the status actions the contract offers
/// (<c>equipment.form.json</c>).
/// </summary>
public sealed class EquipmentEditorPage : Grid
{
    /// <summary>
    /// Shown both as the inline save note and as Refusal when the typed per diem does not parse or
    /// is negative.
    /// </summary>
    public const string RateInvalid = "The per diem is an amount of zero or more.";

    private readonly EquipmentService? _service;
    private EquipmentStatus _status;
    private bool _moved;

    public FrameDispatcher? Ui { get; set; }
    public event Action<bool>? Closed;
    public event Action<Task>? Working;

    public EquipmentEditorPage(EquipmentService? service, EquipmentUnit? unit)
    {
        // The parameter is nullable but a missing service throws at once, so every later use of
        // _service can assume it is set.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = unit;
        // A new unit starts On hire; an existing one starts from its stored status, which
        // MoveAsync then replaces after each accepted move.
        _status = unit?.Status ?? EquipmentStatus.OnHire;
        Form = RecordForm.Build(DrayageContracts.Form("equipment.form.json"), unit is null);
        Form.Frame.RecordNoun = "unit";
        Form.Frame.ShowHeader(unit is null ? "New unit" : unit.Num, Form.Contract.Subline);
        Form.ShowStatus(EquipmentUnit.Label(_status), Tone);
        // The move runs as a task handed to Working, so the host tracks it rather than the event
        // awaiting it.
        Form.TransitionRequested += label => Working?.Invoke(MoveAsync(label));

        if (unit is not null)
        {
            // The unit number keys every save and move, so it is locked once the unit exists.
            Text("num").IsEnabled = false;
        }

        // Shown for the operator to read, never typed: the count is worked
        // out rather than stored.
        Text("days").IsEnabled = false;

        if (Editing is null)
        {
            // Only a new unit watches the number: the contract's save rule is shown as met once
            // the trimmed number is non-empty, so "  " still counts as missing.
            Text("num").TextChanged += number =>
            {
                if (Form.Contract.SaveRule is { } rule)
                {
                    Form.Frame.ShowSaveRule(rule, number.Trim().Length > 0);
                }
            };
        }

        // Closing reports whether a status move was accepted, so the list can requery even when
        // nothing was saved.
        Form.Frame.CancelRequested += () => Closed?.Invoke(_moved);
        Form.Frame.BackRequested += () => Closed?.Invoke(_moved);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }

    public EquipmentUnit? Editing { get; }

    /// <summary>The contract's fields that no part of the page draws.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    public string? Refusal { get; private set; }

    public EquipmentStatus Status => _status;

    public ComboBox Kind => Form.Field<ComboBox>("kind");
    public ComboBox Pool => Form.Field<ComboBox>("pool");
    public DatePicker OnHireSince => Form.Field<DatePicker>("since");
    public DatePicker ReturnBy => Form.Field<DatePicker>("returnBy");
    public DatePicker LastInspection => Form.Field<DatePicker>("insp");

    public Task LoadAsync(CancellationToken ct = default)
    {
        Form.Frame.LoadRecord(Fill);
        Form.RefreshSave();
        return Task.CompletedTask;
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        string rate = Text("rate").Text.Trim();
        // An empty per diem is read as zero; the invariant culture means "12.50" parses the same
        // on every machine and "12,50" is refused.
        if (!decimal.TryParse(rate.Length == 0 ? "0" : rate, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out decimal perDiem) || perDiem < 0)
        {
            Refusal = RateInvalid;
            Form.Frame.ShowSaveRule(RateInvalid, false);
            return;
        }

        // The in-shop and changed dates are carried from the unit rather
        // than typed here.
        EquipmentUnit unit = new(
            Editing?.Num ?? Text("num").Text,
            Kind.SelectedItem ?? "",
            Pool.SelectedItem ?? "",
            _status,
            OnHireSince.SelectedDate,
            perDiem,
            LastInspection.SelectedDate,
            Text("where").Text,
            Editing?.InShopSince,
            Editing?.ChangedAt,
            ReturnBy.SelectedDate);

        // The service call runs off the frame; the switch back to Ui has to come before any field
        // or note is touched.
        EquipmentSaved saved = await _service!.SaveAsync(unit, Editing is null, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // A refused save keeps the page open with the service's reason; Closed is raised only
        // after a stored save.
        if (!saved.Stored)
        {
            Refusal = saved.Refusal;
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }

        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    /// <summary>
    /// Acts on one of the status actions the contract offers. The rules
    /// are the service's, so a blocked move says why through the same
    /// inline note a blocked save uses.
    /// </summary>
    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A unit that has not been saved has no number to move, so status actions do nothing.
        if (Editing is null)
        {
            return;
        }

        // The label is matched back to an enum value. FirstOrDefault yields the first value when
        // nothing matches, so the check below drops labels that name no status.
        EquipmentStatus target = Enum.GetValues<EquipmentStatus>().FirstOrDefault(s => EquipmentUnit.Label(s) == to);
        if (EquipmentUnit.Label(target) != to)
        {
            return;
        }

        EquipmentSaved moved = await _service!.TransitionAsync(Editing.Num, target, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (moved.Refusal is { } refused)
        {
            Refusal = refused;
            Form.Frame.ShowSaveRule(refused, false);
            return;
        }

        // The local status changes only once the service accepts, so a refused move leaves the
        // shown status as it was.
        _status = target;
        _moved = true;
        Refusal = null;
        Form.ShowStatus(EquipmentUnit.Label(target), Tone);
    }

    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    /// <summary>
    /// Keyed by the shown label, so renaming a label in EquipmentUnit.Label drops that status to
    /// the neutral tone.
    /// </summary>
    private static StatusTone Tone(string label) => label switch
    {
        "On hire" => StatusTone.Ok,
        "Off-hire due" => StatusTone.Warn,
        "In shop" => StatusTone.Busy,
        _ => StatusTone.Neutral,
    };

    /// <summary>
    /// The days on hire are not drawn from anything stored — the count is
    /// worked out against the service's today.
    /// </summary>
    private void Fill()
    {
        EquipmentUnit? unit = Editing;
        Text("num").Text = unit?.Num ?? "";
        Kind.SelectedIndex = unit is null ? -1 : Kind.Items.IndexOf(unit.Kind);
        Pool.SelectedIndex = unit is null ? -1 : Pool.Items.IndexOf(unit.Pool);
        OnHireSince.SelectedDate = unit?.OnHireSince;
        // Worked out against the service's today, not the clock; a unit with no count, or no unit
        // at all, shows an empty box.
        Text("days").Text = unit?.DaysOnHire(_service!.Today)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // Two fixed decimals in the invariant culture, so the text parses straight back in
        // SaveAsync, e.g. 45 shows as "45.00".
        Text("rate").Text = unit is null ? "" : unit.Rate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        LastInspection.SelectedDate = unit?.LastInspection;
        ReturnBy.SelectedDate = unit?.ReturnBy;
        Text("where").Text = unit?.LastKnown ?? "";
    }

    /// <summary>
    /// A key the contract does not carry as a text box fails loudly here instead of as a null
    /// later.
    /// </summary>
    private TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException($"equipment.form.json has no text field '{key}'.");
}
