using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The container form, written once the into-dray seam handed the host a service to call for it.
/// It is one of the three the design names - container, booking, equipment - and the one the
/// operating view reads.
///
/// The frame is the drayage record pattern (`drayage-records`) - back arrow, primary Save, a
/// kebab for Cancel, the state's own tag - because a container is an equipment **unit**: it
/// arrives, it moves, it is gated out, and the tag reads where it is. The pairing this form rejects,
/// <c>GateOut</c> with <c>Loaded</c>, is the notice strip's to say, so the form never offers it.
///
/// One money amount crosses the form, the per diem, cents (`docs/marine-0001-agile.md`). A monetary
/// input exists - <c>drayage-sell-and-charges.md</c>'s `MonetaryTextBox` - but the per-diem amount
/// is the one amount this sprint's forms surface.
///
/// Saving goes through <see cref="ContainerService.SaveAsync"/>, so a container whose pair is
/// refused lands here; a number a form can say itself (a per diem below zero) is decided in the
/// form first.
/// </summary>
public sealed class ContainerEditorPage : Grid
{
    public const string PerDiemInvalid = "The per diem is an amount of zero or more.";

    private readonly ContainerService _service;
    private Ixrito.Drayage.Application.ContainerStatus _status;
    private ContainerStatus? _prior;
    // created or moved - so Cancel leaves through the call that opened us (closed(true) reloads)
    // instead of a history pop that just re-shows the editor with the original record values.
    private bool _moved;
    // The record as the last successful move stored it; null until a move succeeds.
    private Container? _movedRecord;

    /// <summary>The host's dispatcher; null until the host sets it.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>Cancel, Back and Save: true when a container was saved (createChild shape).</summary>
    public event Action<bool>? Closed;

    /// <summary>A save or a transition in flight — the host owns the frame's in-flight lifecycle
    /// so a second click or a navigation away while one runs has a defined answer; Cancel leaves
    /// a running write alone, the seam keeps saving.</summary>
    public event Action<Task>? Working;

    public ContainerEditorPage(ContainerService service, Container? container)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));

        Editing = container;
        // A new container starts on the vessel with no prior status; an existing one takes both
        // from the record so the offered moves match it.
        _status = container?.Status ?? ContainerStatus.OnVessel;
        _prior = container?.PriorStatus;

        Form = RecordForm.Build(DrayageContracts.Form("containers.form.json"), container is null);
        Form.Frame.RecordNoun = "container";
        Form.Frame.ShowHeader(container is null ? "New container" : container.Num, Form.Contract.Subline);
        ShowStatus();

        // The statuses select: the listed targets go in a queue task; the refusal notice strip
        // says why one was refused.
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));

        // A number is the container's identity; the contract does not define renumber, so an
        // existing container's number is not editable here.
        if (container is not null) Text("num").IsEnabled = false;

        // A new container's save rule ("Enter a number.") — enabled once a number is typed.
        if (Editing is null)
            Text("num").TextChanged += number =>
            {
                // The save rule is shown only when the contract declares one, and Save enables
                // only once the trimmed number is non-empty.
                if (Form.Contract.SaveRule is { } rule)
                    Form.Frame.ShowSaveRule(rule, number.Trim().Length > 0);
            };

        // Cancel and Back report _moved, so a container that was moved but not saved still makes
        // the caller reload.
        Form.Frame.CancelRequested += () => Closed?.Invoke(_moved);
        Form.Frame.BackRequested += () => Closed?.Invoke(_moved);
        // The save task goes to Working so the host can track the write in flight; the page does
        // not await it here.
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }

    /// <summary>The container being edited, or null for a new one.</summary>
    public Container? Editing { get; }

    /// <summary>The contract's not-yet-drawn vocabulary (sections, display-only fields, the
    /// state machine). A test asserts it is empty; nothing the form needs is missing.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    /// <summary>Why the last save was refused; null when it went through. The lowering's contract.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The container's current status (seeded from <see cref="Editing"/>).</summary>
    public Ixrito.Drayage.Application.ContainerStatus Status => _status;

    /// <summary>The container pickers, for a test to read what the page drew.</summary>
    public LookupBox Size => Form.Field<LookupBox>("size");
    public LookupBox Line => Form.Field<LookupBox>("ssl");
    /// <summary>The consignee shows what the booking shows one step removed: a name, where an
    /// edit is loaded, not a picker - <c>Containers.razor</c>'s write names there do not round-trip
    /// (see <see cref="LoadAsync"/>), so the host cannot author one safely.</summary>
    public TextBlock Consignee => Form.Field<TextBlock>("consigneeId");
    public LookupBox Chassis => Form.Field<LookupBox>("chassisUnitId");
    public LookupBox Genset => Form.Field<LookupBox>("gensetUnitId");
    public LookupBox Terminal => Form.Field<LookupBox>("terminal");
    public DatePicker LastFreeDay => Form.Field<DatePicker>("lfd");
    public DatePicker ReturnBy => Form.Field<DatePicker>("returnBy");

    /// <summary>Fill the lookups from the seam and seed the record's values. Off the dispatcher
    /// thread until the pickers are drawn - the repaint rule.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var lines = await _service.LineChoicesAsync(ct).ConfigureAwait(false);
        IReadOnlyList<OrganizationSummary> customers = [];
        // An absent Accounting service leaves the customer list empty rather than failing the
        // whole load.
        try { customers = await _service.CustomerChoicesAsync(ct).ConfigureAwait(false); }
        catch (AccountingNotComposedException) { /* off the operations host the booking lookup draws no one */ }

        // The booking behind Editing, read off the dispatcher: the consignee is the booking's
        // consignee, and has nowhere on the container row — a Save that wrote one back would
        // clear it. The host can AUTHOR a booking (its edit form), but Containers.razor's grid
        // round-trips SSL|MBL for refusal text only; until it names bookings back, a write here
        // is refused blind by the host's own lookup.
        var consigneeOrganizationId = Editing is null ? "" : await _service.ConsigneeOfAsync(Editing, ct).ConfigureAwait(false);

        IReadOnlyList<EquipmentUnit> chassis = await _service.UnitChoicesAsync(false, ct).ConfigureAwait(false);
        IReadOnlyList<EquipmentUnit> gensets = await _service.UnitChoicesAsync(true, ct).ConfigureAwait(false);
        IReadOnlyList<Terminal> terminals = await _service.TerminalChoicesAsync(ct).ConfigureAwait(false);

        // Every picker and field is filled only after switching to the UI dispatcher; the awaits
        // above left this method on a pool thread.
        await FrameSwitch.SwitchTo(Ui);
        Set(Size, Application.ContainerService.Sizes.Select(s => Row(s, ("code", s), ("name", s))));
        Set(Line, lines.Select(l => Row(l.Id, ("name", l.Name))));
        // The consignee reads as a dash when absent, the trading name before the legal name when
        // found, and the raw id when no customer matches.
        _consigneeName = consigneeOrganizationId.Length == 0
            ? "—"
            : customers.FirstOrDefault(o => o.Id == consigneeOrganizationId) is { } customer
                ? customer.TradingName ?? customer.Name
                : consigneeOrganizationId;
        Set(Chassis, chassis.Select(u => Row(u.Num, ("unitId", u.Num), ("num", u.Num), ("pool", u.Pool))));
        Set(Genset, gensets.Select(u => Row(u.Num, ("unitId", u.Num), ("num", u.Num), ("pool", u.Pool))));
        Set(Terminal, terminals.Select(t => Row(t.Id, ("name", t.Name))));
        // Fill runs after the pickers hold rows, so the selected ids it sets have rows to match.
        Form.Frame.LoadRecord(Fill);
        Form.RefreshSave();
    }

    // The consignee's name, looked up once with the pickers; the pickers themselves are what the
    // consignee CAN become once the host names bookings (see the note above).
    private string _consigneeName = "—";

    /// <summary>Save the form through the seam - create for a new container, edit otherwise.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // A number a form can say itself is rejected at the form: an invalid per diem would
        // otherwise draw as a save that silently stored zero (the seam defaults the parse).
        if (!decimal.TryParse(
                Text("perdiem").Text.Trim().Length == 0 ? "0" : Text("perdiem").Text.Trim(),
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var perDiem) || perDiem < 0)
        {
            // A refused per diem stops before the service call, so nothing is written.
            Refusal = PerDiemInvalid;
            Form.Frame.ShowSaveRule(PerDiemInvalid, false);
            return;
        }

        var saved = await _service.SaveAsync(new Container(
            Editing?.Num ?? Text("num").Text,
            Size.SelectedId ?? "",
            Line.SelectedId ?? "",
            Text("mbl").Text,
            // A new container has no booking yet (Accounting's Import* page books one). An
            // existing one keeps its booking until that page does, same as everything else held.
            Editing?.CustomerOrganizationId ?? "",
            Terminal.SelectedId ?? "",
            LastFreeDay.SelectedDate,
            perDiem,
            Chassis.SelectedId ?? "",
            Genset.SelectedId ?? "",
            _status,
            // Carried so the host stamps any LATER lifecycle change; untouched by the form's save
            // — only a Move's own stamp (ContainerLifecycle.StampedAfter) moves it: held.
            (_movedRecord ?? Editing)?.ChangedAt,
            (_movedRecord ?? Editing)?.PriorStatus,
            (_movedRecord ?? Editing)?.OutGatedOn,
            ReturnBy.SelectedDate), create: Editing is null, ct).ConfigureAwait(false);

        await FrameSwitch.SwitchTo(Ui);
        // A refused save keeps the page open with the reason on the strip; only a stored save
        // closes it with true.
        if (saved.Container is null)
        {
            Refusal = saved.Refusal;
            // A refusal with no reason still clears the rule text to empty.
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }

        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    /// <summary>Move the container through a choice the lifecycle actually allows: the target is
    /// the button whose label is a status this container can reach now (<see cref="Lifecycle"/>).
    /// A request naming anything else is ignored — the button was not there.</summary>
    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        if (Editing is null) return;
        // The target is found by matching labels; with no match FirstOrDefault yields the enum's
        // default value.
        var status = Enum.GetValues<Ixrito.Drayage.Application.ContainerStatus>()
            .FirstOrDefault(s => Ixrito.Drayage.Application.Order.Label(s) == to);
        // Rechecking the label rejects that default, so an unknown label never moves the
        // container.
        if (Order.Label(status) != to) return;

        var moved = await _service.TransitionAsync(Editing!.Num, status, ct).ConfigureAwait(false);

        await FrameSwitch.SwitchTo(Ui);
        if (moved.Refusal is { } why)
        {
            Refusal = why;
            Form.Frame.ShowSaveRule(why, false);
            return;
        }

        // Status and prior status come from the service's answer, so the next set of offered moves
        // follows what was stored.
        _status = moved.Container!.Status;
        _prior = moved.Container.PriorStatus;
        _movedRecord = moved.Container;
        _moved = true;  // a move is an edit even when Save is never pressed: Cancel leaves true
        Refusal = null;
        ShowStatus();
    }

    /// <summary>Paint the drawer's LDS StatusPill: the current status' tone, every reachable
    /// target listed (the seam's Lifecycle decides which are), and the label any operating view
    /// reads off the record's status.</summary>
    private void ShowStatus()
    {
        var label = Ixrito.Drayage.Application.Order.Label(_status);
        Form.ShowStatus(label, Tone);
        // Only an existing container lists transitions; a new one shows its tag with no moves.
        if (Editing is null || Form.StatusBadge is not { } badge) return;
        // The list is cleared first so moves from the previous status are not offered again.
        badge.Transitions.Clear();
        badge.Transitions.AddRange(Ixrito.Drayage.Application.Lifecycle.PersonMoves(_status, _prior).Select(s =>
            new StatusOption
            {
                Key = Ixrito.Drayage.Application.Order.Label(s),
                Label = Ixrito.Drayage.Application.Order.Label(s),
                Tone = Tone(Ixrito.Drayage.Application.Order.Label(s)),
            }));
    }

    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    // Held and past return-by are alert, returned quiet, on vessel primary, the rest medium.
    private static StatusTone Tone(string label) => label switch
    {
        "Held" or "Past return-by" => StatusTone.Alert,
        "Returned" => StatusTone.Quiet,
        "On vessel" => StatusTone.Primary,
        _ => StatusTone.Medium,
    };

    private void Fill()
    {
        var c = Editing;
        Text("num").Text = c?.Num ?? "";
        // Empty ids become null so a picker shows no selection rather than searching for an empty
        // id.
        Size.SelectedId = c?.Size is { Length: > 0 } size ? size : null;
        Line.SelectedId = c?.SteamshipLineOrganizationId is { Length: > 0 } sl ? sl : null;
        Text("mbl").Text = c?.Mbl ?? "";
        Consignee.Text = _consigneeName;
        Terminal.SelectedId = c?.TerminalId is { Length: > 0 } tid ? tid : null;
        LastFreeDay.SelectedDate = c?.LastFreeDay;
        ReturnBy.SelectedDate = c?.ReturnBy;
        // The per diem is written with two decimals in invariant culture, matching how SaveAsync
        // parses it back.
        Text("perdiem").Text = c?.PerDiem.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
        Chassis.SelectedId = c?.Chassis is { Length: > 0 } ch ? ch : null;
        Genset.SelectedId = c?.Genset is { Length: > 0 } g ? g : null;
    }

    private static void Set(LookupBox box, IEnumerable<Dictionary<string, string>> rows)
    {
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(string id, params (string Key, string Value)[] fields)
    {
        // Every row carries its id under "_id", set first; a field with the same key would
        // overwrite it.
        var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }

    /// <summary>
    /// A missing text field throws naming the key, so a contract without it fails loudly instead of
    /// as a null reference.
    /// </summary>
    private TextBox Text(string key) =>
        Form.Field<TextBox>(key) ?? throw new InvalidOperationException(
            $"containers.form.json has no text field '{key}'.");
}
