using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

// Bookings — one record's full form, drawn from bookings.form.json.
// Every field, tab and section is one declaration there; this class triggers the load and the
// save and binds what it returns.
public sealed class BookingEditorPage : Grid
{
    private readonly BookingService _service;
    private BookingStatus? _status;
    private bool _moved;
    private readonly ChargesTab _charges;
    private readonly PartiesBinding _parties;
    private readonly OrderService? _orders;

    public const string SaveBeforeRaising =
        "Save the booking first. An order is raised from a stored booking.";

    public BookingEditorPage(BookingService service, Booking? booking, OrderService? orders = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _orders = orders;
        Editing = booking;
        _status = booking?.Status;
        Form = RecordForm.Build(DrayageContracts.Form("bookings.form.json"), booking is null);
        Form.Frame.RecordNoun = "booking";
        Form.Frame.ShowHeader(booking is null ? "New booking" : booking.Ref, Form.Contract.Subline);
        Form.ShowStatus(_status?.ToString(), Tone);
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));

        // The ref is the booking's key, so it stays fixed once the booking exists and Read takes
        // it from Editing rather than from this box.
        if (booking is not null) Text("ref").IsEnabled = false;    // its one key, set once at creation
        _charges = new ChargesTab(Form.Collection("Charges"));
        // The charges are rated from the picked lane and customer; a re-rating marks the form dirty.
        _charges.WireRating(
            () => Rating,
            () => (Lane.SelectedId, Customer.SelectedId ?? "", ""),
            task => Working?.Invoke(task),
            () => { Form.Frame.ShowDirty(true); Form.RefreshSave(); },
            () => Ui);
        // Each party's contact picker is fed from the picked organization's contacts.
        _parties = new PartiesBinding(Form.Parties("Parties"), (org, ct) => _service.PartyContactsAsync(org, ct));
        _parties.Working += task => Working?.Invoke(task);

        Form.Collection("Orders").ActRequested += (act, _) =>
        {
            // An order needs a stored ref, so an unsaved booking shows the refusal on the save
            // rule instead of raising anything.
            if (Editing is null) { Refusal = SaveBeforeRaising; Form.Frame.ShowSaveRule(SaveBeforeRaising, true); return; }
            RaiseOrderRequested?.Invoke(Editing.Ref);
        };

        // Cancel and Back still report whether a status move went through, because MoveAsync
        // stores a transition at once, without a save.
        Form.Frame.CancelRequested += () => Closed?.Invoke(_moved);
        Form.Frame.BackRequested += () => Closed?.Invoke(_moved);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0; ColumnSpacing = 0; Rows.Add(GridLength.Star()); Columns.Add(GridLength.Star());
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }
    public string? OpenOn { get; init; }
    public Booking? Editing { get; }
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);
    public string? Refusal { get; private set; }

    public LookupBox Customer => Form.Field<LookupBox>("customerId");
    public LookupBox Lane => Form.Field<LookupBox>("lane");
    public LookupBox SteamshipLine => Form.Field<LookupBox>("sslId");
    public ComboBox InvoiceWhenBox => Form.Field<ComboBox>("invoiceWhen");
    public DatePicker Eta => Form.Field<DatePicker>("eta");
    public CollectionTab Containers => Form.Collection("Containers");
    public ChargeRating? Rating { get; init; }

    public CollectionTab Charges => _charges.Tab;

    public PartiesTab Parties => _parties.Tab;

    // Orders raised from the booking, with the containers each carries, its current trip and its status.
    public CollectionTab Orders => Form.Collection("Orders");

    public async Task RefreshOrdersAsync(CancellationToken ct = default)
    {
        if (Editing is null || _orders is null) return;
        var raised = await _orders.ForBookingWithTripsAsync(Editing.Ref, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        ShowOrders(raised);
    }

    private void ShowOrders(IReadOnlyList<(Order Order, Trip? HoldingTrip, ContainerStatus? Container, IReadOnlyList<string> ContainerNumbers)> raised) =>
        Orders.Show(raised.Select(x => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wo"] = x.Order.Ref,
            ["containers"] = string.Join(" · ", x.ContainerNumbers.Where(n => n.Length > 0)),
            ["currentTrip"] = x.HoldingTrip is null ? "—" : Trips.Label(x.HoldingTrip.Type),
            ["status"] = x.Container is { } c ? Order.Label(c) : "No container record",
        }));

    // The bill's FromQuote line is a read-only field in the contract; it is found by its label.
    public TextBlock FromQuote => ReadOnlyField("From quote");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var customers = await _service.CustomerChoicesAsync(ct).ConfigureAwait(false);
        var lanes = await _service.LaneChoicesAsync(ct).ConfigureAwait(false);
        var lines = await _service.SteamshipLineChoicesAsync(ct).ConfigureAwait(false);
        // A new booking has no ref yet, so its containers, charges, moved charges and orders start
        // empty and no lookup is made.
        var boxes = Editing is null ? [] : await _service.ContainersAsync(Editing.Ref, ct).ConfigureAwait(false);
        var own = Editing is null ? [] : await _service.ChargesAsync(Editing.Ref, ct).ConfigureAwait(false);
        var movedAway = Editing is null ? [] : await _service.MovedToOrdersAsync(Editing.Ref, ct).ConfigureAwait(false);
        var raised = Editing is not null && _orders is not null
            ? await _orders.ForBookingWithTripsAsync(Editing.Ref, ct).ConfigureAwait(false)
            : [];
        // The order that holds each line, from the lines entry of an order that is still open.
        // A line with no such order holds nothing.
        var holders = raised.Where(x => OrderService.IsOpen(x.Container))
            .SelectMany(x => x.Order.LineIds.Select(line => (line, tripId: x.Order.Ref)))
            .GroupBy(p => p.line, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().tripId, StringComparer.Ordinal);

        // The codes are the accounting's; a host without accounting composed cannot pick a charge
        // code, and the tab says so.
        IReadOnlyList<ChargeCodeSummary> codes = [];
        string? codeRefusal = null;
        // Charge codes are fetched together with the codes already used by own and moved-away
        // charges, so existing lines can still show their codes.
        try { codes = await _service.ChargeCodeChoicesAsync(
            [.. own.Select(c => c.ChargeCodeId), .. movedAway.Select(c => c.ChargeCodeId)], ct).ConfigureAwait(false); }
        catch (AccountingNotComposedException) { codeRefusal = "Accounting is not composed in this host, so no charge code can be picked."; }

        // The awaits above resume off the UI thread because of ConfigureAwait(false), so control
        // updates wait for this switch.
        await FrameSwitch.SwitchTo(Ui);
        // The trading name is shown when present, and "code" is filled with an empty string on
        // every row.
        SetRows(Customer, customers.Select(o => Row(o.Id, ("organizationId", o.Id), ("name", o.TradingName ?? o.Name), ("code", ""))));
        SetRows(Lane, lanes.Select(l => Row(l.Code, ("id", l.Code), ("name", l.Name))));
        SetRows(SteamshipLine, lines.Select(l => Row(l.OrganizationId, ("name", l.Name), ("scac", l.Scac))));

        // The record's fields are filled before the tabs so that the lookups already hold their
        // rows when SelectedId is set.
        Form.Frame.LoadRecord(() => Fill(Editing));
        Containers.Derive = (row, _, column) => column.Key switch {
            "status" => string.IsNullOrWhiteSpace(row.GetValueOrDefault("containerNumber")) ? "to be advised" : "numbered",
            // Which order a tank rides is not a row of its own; it is found on the orders, from
            // an order's lines entry naming this box's line.
            "onOrder" => row.GetValueOrDefault("_lineId") is { Length: > 0 } line
                && holders.TryGetValue(line, out var holder) ? holder : "—",
            _ => null,
        };
        Containers.Show(boxes.Select(b => new Dictionary<string, string>(StringComparer.Ordinal)
            { ["_lineId"] = b.Id, ["size"] = b.Size, ["containerNumber"] = b.Number }));
        // Charges resolve the container line they belong to from the loaded boxes, keyed by the
        // line id the container rows carry as _lineId.
        _charges.Show(codes, own, movedAway, containerLines: boxes.Select(b => (b.Id, b.Seq, b.Size, b.Number)).ToList());
        ShowOrders(raised);
        // The refusal is set after Show so that showing the charges does not clear it.
        if (codeRefusal is not null) Charges.AddRefusal = codeRefusal;

        // The customer, bill-to and notify parties pick from the customers; the steamship line
        // party picks from the steamship lines.
        _parties.Ui = Ui;
        IReadOnlyList<(string OrganizationId, string Name)> orgs =
            [.. customers.Select(o => (o.Id, o.TradingName ?? o.Name))];
        IReadOnlyList<(string OrganizationId, string Name)> sslOrgs =
            [.. lines.Select(l => (l.OrganizationId, l.Name))];
        // The customer, bill-to and notify roles share one list; only the steamship line party
        // uses the line organizations.
        await _parties.ShowAsync(new Dictionary<string, IReadOnlyList<(string, string)>>(StringComparer.Ordinal)
        { ["customer"] = orgs, ["ssl"] = sslOrgs, ["billTo"] = orgs, ["notify"] = orgs },
            Picks(Editing), ct).ConfigureAwait(false);

        // ShowAsync also resumes off the UI thread, so the tab selection and the save refresh need
        // a second switch.
        await FrameSwitch.SwitchTo(Ui);
        if (OpenOn is { } on)
        {
            var tabs = Form.Frame.TabLabels.ToList();
            var index = tabs.IndexOf(on);
            // An OpenOn label that matches no tab leaves the default tab selected.
            if (index >= 0) Form.Frame.Tabs.SelectedIndex = index;
        }
        Form.RefreshSave();
    }

    // A booking's joins to its companies, with the contact where the person matters. The customer
    // and the steamship line are always present.
    private static Dictionary<string, (string OrganizationId, string? ContactId)> Picks(Booking? b)
    {
        var picks = new Dictionary<string, (string OrganizationId, string? ContactId)>(StringComparer.Ordinal);
        if (b is null) return picks;
        // An empty contact id means there is no contact and becomes null; a later entry with the
        // same role replaces an earlier one.
        foreach (var p in b.PartyList) picks[p.Role] = (p.OrganizationId, p.ContactId.Length > 0 ? p.ContactId : null);
        // The customer and the steamship line are also the booking's own two columns.
        picks["customer"] = (b.CustomerOrganizationId.Length > 0 ? b.CustomerOrganizationId : null,
            picks.GetValueOrDefault("customer").ContactId);
        // The booking's own customer and steamship line columns take precedence over a party entry
        // for those roles, while the contact from that entry is kept.
        picks["ssl"] = (b.SteamshipLineOrganizationId.Length > 0 ? b.SteamshipLineOrganizationId : null,
            picks.GetValueOrDefault("ssl").ContactId);
        return picks;
    }

    private List<(string Id, string Size, string Number)> ContainerLines() =>
        Containers.Values.Select(r => (Id: r.GetValueOrDefault("_lineId"), Size: r.GetValueOrDefault("size") ?? "", Number: r.GetValueOrDefault("containerNumber") ?? "")).ToList();

    public BookingStatus? Status => _status;

    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A status string that does not parse, or a booking not yet stored, is ignored without a
        // message.
        if (Editing is null || !Enum.TryParse<BookingStatus>(to, out var target)) return;
        var movedTo = await _service.TransitionAsync(Editing.Ref, target, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (movedTo.Refusal is { } refusal) { Refusal = refusal; Form.Frame.ShowSaveRule(refusal, true); return; }
        // Status and the moved flag change only once the service accepts the transition; a refusal
        // leaves both as they were.
        _status = target; _moved = true; Refusal = null;
        Form.ShowStatus(target.ToString(), Tone);
    }

    /// <summary>
    /// Every state other than Confirmed and Cancelled shows as a warning.
    /// </summary>
    private static StatusTone Tone(string state) => state switch
    {
        "Confirmed" => StatusTone.Good,
        "Cancelled" => StatusTone.Bad,
        _ => StatusTone.Warn,
    };

    private void Fill(Booking? b)
    {
        Text("ref").Text = b?.Ref ?? "";
        Text("custRef").Text = b?.CustomerRef ?? "";
        Customer.SelectedId = b?.CustomerOrganizationId is { Length: > 0 } c ? c : null;
        Lane.SelectedId = b?.LaneCode;
        // A new booking defaults to invoicing on each completed order, the same fallback Read
        // uses.
        var when = b?.InvoiceWhen ?? InvoiceWhen.OnEachOrderCompleted;
        // First requires every InvoiceWhen value to have a label in the table; when the combo box
        // does not hold that label, IndexOf returns -1 and nothing is selected.
        InvoiceWhenBox.SelectedIndex = InvoiceWhenBox.Items.IndexOf(InvoiceWhenLabels.First(p => p.When == when).Label);
        SteamshipLine.SelectedId = b?.SteamshipLineOrganizationId is { Length: > 0 } s ? s : null;
        Text("vessel").Text = b?.Vessel ?? "";
        Text("mbl").Text = b?.Mbl ?? "";
        Eta.SelectedDate = b?.Eta;
        FromQuote.Text = b?.FromQuoteRef ?? "raised directly";
    }

    private static readonly (InvoiceWhen When, string Label)[] InvoiceWhenLabels =
    [
        (InvoiceWhen.UpFront, "Up front"),
        (InvoiceWhen.OnEachOrderCompleted, "On each order completed"),
        (InvoiceWhen.WhenAllOrdersDelivered, "When all orders delivered"),
    ];

    private Booking Read()
    {
        var label = InvoiceWhenBox.SelectedItem;
        // No selection or an unknown label reads back as OnOrderCompleted.
        var when = InvoiceWhenLabels.FirstOrDefault(p => p.Label == label).Label is not null ? InvoiceWhenLabels.First(p => p.Label == label).When : InvoiceWhen.OnEachOrderCompleted;
        return new Booking(
            Editing?.Ref ?? Text("ref").Text,
            Text("custRef").Text,
            Customer.SelectedId ?? "",
            Lane.SelectedId,
            when,
            Editing?.FromQuoteRef,
            SteamshipLine.SelectedId ?? "",
            Text("vessel").Text.Trim(),
            Text("mbl").Text.Trim(),
            Eta.SelectedDate,
            _status.GetValueOrDefault(),
            Editing?.ChangedAt,
            _parties.Parties());
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // A container with a size and no number is booked to be advised; only containers or
        // charges that cannot be stored come back as a refusal, before anything is saved.
        var lines = ContainerLines();
        var charges = _charges.Lines();
        // Container rules are checked before charge rules, and only the first refusal is shown;
        // nothing is sent to the service when either one refuses.
        if ((BookingService.ContainersRefusal(lines.Select(b => (b.Size, b.Number)).ToList())
            ?? Ixrito.Drayage.Application.ChargeLines.Refusal(charges)) is { } refusal)
            { Refusal = refusal; Form.Frame.ShowSaveRule(refusal, true); return; }

        // The second argument tells the service whether to create the booking or update it.
        var saved = await _service.SaveAsync(Read(), Editing is null, ct).ConfigureAwait(false);
        // Containers and charges are written only for a booking that already existed. A new
        // booking stores just its own row and then closes.
        if (saved.Stored && Editing is not null)
        {
            // The booking's own row is stored first, then its tanks, then its charges; what
            // follows is skipped once one refuses.
            var boxRefusal = await _service.SaveContainersAsync(saved.Booking!.Ref, lines, ct).ConfigureAwait(false);
            // Charges are saved only when the containers were accepted.
            if (boxRefusal is null)
                boxRefusal = await _service.SaveChargesAsync(saved.Booking!.Ref, charges, ct).ConfigureAwait(false);
            // The refusal from containers or charges replaces the result so that it is shown on
            // the save rule below.
            if (boxRefusal is not null) saved = saved with { Booking = null, Refusal = boxRefusal };
        }
        await FrameSwitch.SwitchTo(Ui);
        if (!saved.Stored) { Refusal = saved.Refusal; Form.Frame.ShowSaveRule(saved.Refusal ?? "", true); return; }
        Refusal = null;
        Form.Frame.MarkSaved();
        // Closed(true) tells the host the booking changed.
        Closed?.Invoke(true);
    }

    public FrameDispatcher? Ui { get; set; }
    public event Action<bool>? Closed;
    public event Action<Task>? Working;

    // Carries the stored booking's ref; the host raises the order.
    public event Action<string>? RaiseOrderRequested;

    public override void Layout()
    {
        // The frame takes the current width before the base layout places the children.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    // A read-only field of the contract, found by its label; a missing one faults rather than
    // passing as a harmless no-op.
    private TextBlock ReadOnlyField(string label)
    {
        foreach (var tab in Form.Contract.Tabs)
            foreach (var (_, section) in Form.SectionFrames(tab.Label))
            {
                // A depth-first walk over each section's visual tree; the first match in tab and
                // section order is returned.
                var stack = new Stack<UiElement>();
                stack.Push(section);
                while (stack.Count > 0)
                {
                    var current = stack.Pop();
                    // A read-only field is a StackPanel: its label first, its value readout second.
                    if (current is StackPanel panel &&
                        current.Children is { Count: >= 2 } children &&
                        children[0] is Label fieldLabel && fieldLabel.Text == label &&
                        children[1] is TextBlock found)
                        return found;
                    foreach (var child in current.Children) stack.Push(child);
                }
            }
        // A label that is not found throws, so a renamed field in the contract shows up when this
        // is called.
        throw new InvalidOperationException(
            $"bookings.form.json has no read-only field labelled '{label}'.");
    }

    private TextBox Text(string key) =>
        Form.Field<TextBox>(key) ??
        throw new InvalidOperationException(
            $"bookings.form.json has no text field '{key}'.");

    private static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string>> rows)
    {
        // The choices are replaced, not appended, so calling LoadAsync again does not duplicate
        // rows.
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(string id, params (string Key, string Value)[] fields)
    {
        // "_id" is the row key that SelectedId matches; a field with the same key would overwrite
        // it.
        var r = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (k, v) in fields) r[k] = v;
        return r;
    }
}
