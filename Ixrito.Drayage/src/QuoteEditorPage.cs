using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// A quote open beside the register, and a host decides how long that lasts. A booking is communication over a
/// shared time, and while this page is open another quote on the other side of it can settle first.
/// <para>
/// What is drawn ends at <see cref="Form"/>. Quotes ship no element bindings yet, so the chrome, the save
/// taxonomy and the tabstops are the contract's, plus one drawer per contract <c>collection</c>. What is not
/// drawn is <see cref="NotDrawn"/>, read off the same contract so a surface cannot fall behind it unnoticed.
/// This page is a source: anything that draws it runs its tasks inside a continuation placed with
/// <c>SwitchTo(Ui)</c>, which is what makes it reachable.
/// </para>
/// </summary>
public sealed class QuoteEditorPage : Grid
{
    private readonly QuoteService _service;
    private readonly Ixrito.Drayage.Application.BookingService? _bookings;
    private QuoteStatus? _status;
    private bool _moved;
    private readonly ChargesTab _charges;
    private readonly PartiesBinding _parties;

    /// <summary>
    /// The one sentence the charge codes refuse with before accounting is composed. It is fixed because a host
    /// asserts on its meaning rather than its case, and because the picker otherwise refuses in its own words.
    /// </summary>
    public const string NoChargeCodes = "Accounting is not composed in this host, so no charge code can be picked.";

    /// <summary>
    /// How a host draws a task. Every move UI code runs straight after an <c>await</c> must run
    /// inside a continuation that <c>SwitchTo(Ui)</c>: the move is composed off the UI, and the header edited
    /// here afterwards is drawn only if this page waits for one.
    /// </summary>
    public FrameDispatcher Ui { get; set; }

    /// <summary>
    /// The quote has been stored and the query the host shows for it should be re-run. The argument is whether
    /// the store changed at all, which is what a host reloads on: a refusal before the write is not one.
    /// </summary>
    public event Action<bool>? Closed;

    /// <summary>
    /// A move or a save is running and the register to report into is the host's. It is raised for the task,
    /// so the host reports into its own rail exactly as it does for the tasks it spawns itself.
    /// </summary>
    public event Action<Task>? Working;

    public QuoteEditorPage(QuoteService service, Quote? quote, Ixrito.Drayage.Application.BookingService? bookings = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _bookings = bookings;
        Editing = quote;
        _status = quote?.Status;
        // isNew builds the form in its insert shape when no quote is given.
        Form = RecordForm.Build(DrayageContracts.Form("quotes.form.json"), create: quote is null);
        Form.Frame.RecordNoun = "quote";
        Form.Frame.ShowHeader(quote is null ? "New quote" : quote.Ref, Form.Contract.Subline);
        Form.ShowStatus(_status?.ToString(), Tone);
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));

        // An existing quote's ref is its key for every child read and write, so it cannot be
        // edited.
        if (quote is not null)
            Text("ref").IsEnabled = false;

        // The charges drawer is fed lazily: rating, the current lane, customer and size, and the
        // dispatcher are read when a line is rated, not at construction.
        _charges = new ChargesTab(Form.Collection("Charges"));
        _charges.WireRating(
            () => Rating,
            () => (Lane.SelectedId, Customer.SelectedId ?? "", Equipment.SelectedItem ?? ""),
            task => Working?.Invoke(task),
            () => { Form.Frame.ShowDirty(true); Form.RefreshSave(); },
            () => Ui);

        _parties = new PartiesBinding(Form.Parties("Parties"), (org, ct) => _service.PartyContactsAsync(org, ct));
        _parties.Working += task => Working?.Invoke(task);

        // A price sheet carries no containers, so its drawer is not offered an add line at all.
        Kind.SelectionChanged += _ => GateContainers();
        // One row an accounting user who is pricing a block routinely repeats; a new id, so it saves as an insert.
        Containers.ActRequested += (act, _) => { if (act == "duplicate") DuplicateLastLine(); };

        // Cancel reports whether a status move already changed the store, so the host reloads only
        // then.
        Form.Frame.CancelRequested += () => Closed?.Invoke(_moved);
        // Back leaves without writing (AGENTS.md forbids a confirm), so it reports like the control's own back;
        // the same callback that skips the discard confirm after a save, registered once.
        Form.Frame.BackRequested += () => Closed?.Invoke(_moved);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }

    /// <summary>The drawer an inbound register hyperlink opens on, named by its label.</summary>
    public string? OpenOn { init; get; }

    /// <summary>The quote being edited, or <see langword="null"/> for a new one.</summary>
    public Quote? Editing { get; }

    /// <summary>The contract sections and collections this build does not draw, read off the mate.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    /// <summary>Why a save or a status move was refused, or <see langword="null"/>.</summary>
    public string? Refusal { get; private set; }

    public LookupBox Customer => Form.Field<LookupBox>("customerId");
    public LookupBox Lane => Form.Field<LookupBox>("lane");
    public ComboBox Kind => Form.Field<ComboBox>("kind");
    public ComboBox Equipment => Form.Field<ComboBox>("size");
    public DatePicker ValidUntil => Form.Field<DatePicker>("valid");

    public CollectionTab Containers => Form.Collection("Containers");

    /// <summary>What the charges drawer rates new lines with.</summary>
    public ChargeRating Rating { init; get; }

    public CollectionTab Charges => _charges.Tab;

    public PartiesTab Parties => _parties.Tab;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The reads run off the UI; the continuation that reads `Editing` and fills the form runs inside
        // SwitchTo(Ui).
        var customers = await _service.CustomerChoicesAsync(ct).ConfigureAwait(false);
        var lanes = await _service.LaneChoicesAsync(ct).ConfigureAwait(false);
        // A new quote has no ref to read children by, so both lists start empty rather than making
        // a round trip.
        var keep = Editing is null ? Array.Empty<QuoteContainer>() : await _service.ContainersAsync(Editing.Ref, ct).ConfigureAwait(false);
        var (own, moved) = Editing is null ? (Array.Empty<Charge>(), Array.Empty<Charge>())
            : await _service.ChargesAsync(Editing.Ref, ct).ConfigureAwait(false);
        IReadOnlyList<ChargeCodeSummary> code = Array.Empty<ChargeCodeSummary>();
        string? codeRefusal = null;
        // Charge codes are looked up for every code already on the quote, its own lines and the
        // moved ones. That way a saved line can still name its code even if the code is no longer
        // offered.
        try { code = await _service.ChargeCodeChoicesAsync([.. own.Concat(moved).Select(c => c.ChargeCodeId)], ct).ConfigureAwait(false); }
        catch (AccountingNotComposedException) { codeRefusal = NoChargeCodes; }

        // Every read above runs off the UI, and from here on the lookups, the form and the drawers
        // are touched, so the continuation moves onto the dispatcher first.
        await Ui.SwitchTo();
        SetRows(Customer, customers.Select(o => Row(o.Id, ("organizationId", o.Id), ("name", o.TradingName ?? o.Name), ("code", ""))));
        SetRows(Lane, lanes.Select(l => Row(l.Code, ("id", l.Code), ("name", l.Name))));
        Form.Frame.LoadRecord(() => Fill(Editing));

        Containers.Show(keep.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["size"] = l.Size,
            ["qty"] = l.Qty.ToString(CultureInfo.InvariantCulture),
            ["note"] = l.Note
        }));
        GateContainers();
        _charges.Show(code, own, moved, null, [.. keep.Select(l => (l.Id, l.Seq, l.Size, ""))]);
        if (codeRefusal is not null)
            Charges.AddRefusal = codeRefusal;

        _parties.Ui = Ui;
        var pickable = customers.Select(o => (o.Id, o.TradingName ?? o.Name)).ToArray();
        // The parties drawer awaits its own reads and resumes off the UI with
        // ConfigureAwait(false). The tab selection below therefore has to switch back before it
        // touches the frame.
        await _parties.ShowAsync(new Dictionary<string, IReadOnlyList<(string, string)>>(StringComparer.Ordinal)
            { ["customer"] = pickable, ["billTo"] = pickable }, Picks(Editing), ct).ConfigureAwait(false);

        // Whatever opened this page named a drawer, and the tabstops follow the drawer layout that is built after
        // the form, so the selection is the last thing that runs. A name naming nothing is simply no open choice.
        await Ui.SwitchTo();
        if (OpenOn is { } label)
        {
            var index = Form.Frame.TabLabels.ToList().IndexOf(label);
            if (index >= 0) Form.Frame.Tabs.SelectedIndex = index;
        }
        // Save availability is recomputed last, once every drawer holds its loaded rows.
        Form.RefreshSave();
    }

    /// <summary>
    /// The customer and the bill to preselect: the role rows already saved, with the customer taken from the
    /// quote's own customer field and the contact kept from its saved row.
    /// </summary>
    private static Dictionary<string, (string? Organization, string? Contact)> Picks(Quote? q)
    {
        var picks = new Dictionary<string, (string? Organization, string? Contact)>(StringComparer.Ordinal);
        if (q is null) return picks;
        foreach (var row in q.PartyList)
            picks[row.Role] = (row.OrganizationId, row.ContactId.Length > 0 ? row.ContactId : null);
        // The quote's own customer field wins over any saved "customer" role row. Only the contact
        // is kept from that row, and an empty id counts as no pick.
        picks["customer"] = (q.CustomerOrganizationId.Length > 0 ? q.CustomerOrganizationId : null, picks.GetValueOrDefault("customer").Contact);
        return picks;
    }

    /// <summary>Store the edit, and its container lines and charge lines where the store changed.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var q = Read();
        var lines = ContainerLines();
        var charges = _charges.Lines();
        // A refusal the form already knows is named here rather than after a round trip.
        var refusal = QuoteService.ContainersRefusal(q.Kind, lines) ?? ChargeLines.Refusal(charges);
        if (refusal is not null)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal, true);
            return;
        }

        var saved = await _service.SaveAsync(q, create: Editing is null, ct).ConfigureAwait(false);
        // A rejected header leaves the register untouched too, so both lists wait; otherwise an invalid edit
        // would still rewrite the children of the row as it is on disk.
        if (saved.Stored && Editing is not null)
        {
            // Container lines go first and charge lines are written only when those succeed. A new
            // quote skips both writes, because its drawers are only filled once the quote is
            // opened again.
            var kept = await _service.SaveContainersAsync(saved.Quote!.Ref, lines, ct).ConfigureAwait(false);
            // The charge write rejects every line before it stores any, so both reports the same sentence.
            if (kept is null) kept = await _service.SaveChargesAsync(saved.Quote!.Ref, charges, ct).ConfigureAwait(false);
            // Either child write's refusal turns the result back into a refusal, so the page stays
            // open and shows that sentence instead of closing. Clearing the quote keeps a host
            // from reading the partly written record as saved.
            if (kept is not null) saved = saved with { Quote = null, Refusal = kept };
        }

        await Ui.SwitchTo();
        if (!saved.Stored)
        {
            Refusal = saved.Refusal;
            // A refusal with no sentence still shows the rule line, with an empty text.
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }

        Refusal = null;
        Form.Frame.MarkSaved();
        // Closed(true) is raised only after the header, and for an existing quote both child
        // lists, were stored.
        Closed?.Invoke(true);
    }

    /// <summary>Drives the frame's width-adaptive header and tab stretch; wired only when hosted as a page.</summary>
    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    /// <summary>The container lines as they are drawn now.</summary>
    private List<(string Size, int Qty, string Note)> ContainerLines() =>
        Containers.Values.Select(r => (
        Size: r.GetValueOrDefault("size") ?? "",
        // Anything the drawer did not accept as a positive number counts as one container.
        Qty: int.TryParse(r.GetValueOrDefault("qty"), NumberStyles.None, CultureInfo.InvariantCulture, out var q) && q > 0 ? q : 1,
        Note: r.GetValueOrDefault("note") ?? "")).ToList();

    /// <summary>Copy the last line into a fresh one; a line with no id of its own is what saves as an insert.</summary>
    public void DuplicateLastLine()
    {
        // Nothing is duplicated from an empty drawer, or while adding is refused, for example on a
        // price sheet.
        if (Containers.Values.Count == 0 || !Containers.CanAdd) return;
        var source = Containers.Values[^1];
        // Qty is reset to 1 on the copy. The copy is a new dictionary, so later edits to it leave
        // the source row alone.
        var copy = new Dictionary<string, string>(source, StringComparer.Ordinal) { ["qty"] = "1" };
        Containers.Show(Containers.Values.Append(copy));
        Form.Frame.ShowDirty(true);
    }

    private void GateContainers()
    {
        // The gate compares the drawn label, so it has to match the string Fill and Read use for a
        // price sheet.
        Containers.AddRefusal = Kind.SelectedItem == "Price sheet" ? Containers.Contract.RefusalRule : null;
    }

    /// <summary>The status the register currently carries, so a page is drawn from its own data.</summary>
    public QuoteStatus? Status => _status;

    /// <summary>
    /// Move the quote to <paramref name="to"/>, a status name. A move to booked converts the quote into a
    /// booking and says what it made; a refusal is shown where it stands.
    /// </summary>
    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A new quote has no ref to move, and a name that is not a status does nothing, so both
        // leave the page untouched without showing a refusal.
        if (Editing is null || !Enum.TryParse(to, out QuoteStatus target)) return;

        string? done = null;
        string? refusal;
        if (target == QuoteStatus.Converted)
        {
            // With no booking service composed, the refusal is made here. It goes through the same
            // path as a refusal from the service.
            var made = _bookings is null
                ? new BookingSaved(null, "Bookings are not stored in this host, so a quote cannot be booked.")
                : await _bookings.ConvertAsync(Editing.Ref, ct).ConfigureAwait(false);
            refusal = made.Refusal;
            done = made.Booking is { } b ? $"Booked as {b.Ref}." : null;
        }
        else
        {
            var moved = await _service.TransitionAsync(Editing.Ref, target, ct).ConfigureAwait(false);
            refusal = moved.Refusal;
        }

        await Ui.SwitchTo();
        if (refusal is not null)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal, true);
            return;
        }

        // Local status, the moved flag and the header change only after the store accepted the
        // move. `_moved` is what Cancel and Back later report to the host as a changed store.
        _status = target;
        _moved = true;
        Refusal = null;
        Form.ShowStatus(target.ToString(), Tone);
        // A successful booking reuses the save rule line to show what was made, for example
        // "Booked as B-12.".
        if (done is not null) Form.Frame.ShowSaveRule(done, true);
    }

    /// <summary>
    /// Tone maps status names. Any name not listed, including a null status, draws as neutral.
    /// </summary>
    private static StatusTone Tone(string state) => state switch
    {
        "Sent" => StatusTone.Working,
        "Accepted" or "Converted" => StatusTone.Good,
        "Expired" => StatusTone.Bad,
        _ => StatusTone.Neutral
    };

    private void Fill(Quote? q)
    {
        // A new quote fills every field with blanks rather than leaving the template values in
        // place.
        Text("ref").Text = q?.Ref ?? "";
        Text("custRef").Text = q?.CustomerRef ?? "";
        // A kind that is not a price sheet always draws as "Quote". A missing label gives index
        // -1, which is no selection.
        Kind.SelectedIndex = Kind.Items.IndexOf(q?.Kind == QuoteKind.PriceSheet ? "Price sheet" : "Quote");
        // Nothing matched is no selection, not a seed on the first row.
        Customer.SelectedId = q?.CustomerOrganizationId is { Length: > 0 } c ? c : null;
        ValidUntil.SelectedDate = q?.ValidUntil;
        Lane.SelectedId = q?.LaneCode;
        // An equipment size not in the list gives -1 and leaves the combo with no selection.
        Equipment.SelectedIndex = Equipment.Items.IndexOf(q?.Equipment ?? "");
        Text("ctrs").Text = q is null ? "" : q.ContainersExpected.ToString(CultureInfo.InvariantCulture);
    }

    private Quote Read()
    {
        var text = Text("ctrs").Text.Trim();
        // The ctrs field reads blank as 0, and anything that is not a plain unsigned integer as
        // -1, so the service can refuse it. "12" gives 12, while "-3" and "1,000" give -1, because
        // NumberStyles.None allows no sign or separators.
        var ctrs = text.Length == 0 ? 0
            : int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
        return new Quote(
            Editing?.Ref ?? Text("ref").Text,
            Text("custRef").Text,
            Kind.SelectedItem == "Price sheet" ? QuoteKind.PriceSheet : QuoteKind.Quote,
            Customer.SelectedId ?? "",
            ValidUntil.SelectedDate,
            Lane.SelectedId,
            Equipment.SelectedItem ?? "",
            ctrs,
            // The facts the editor does not own: the status, the booking link, and the change version a
            // stale write must be reconciled against.
            _status.GetValueOrDefault(),
            Editing?.BookingRef,
            Editing?.ChangedAt,
            // The role rows are part of the record; a save that dropped them would delete the only copy.
            _parties.Parties());
    }

    private static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string>> rows)
    {
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(string id, params (string Id, string Value)[] fields)
    {
        // The "_id" key carries the row's identity for the lookup, apart from its shown fields. A
        // field also named "_id" would overwrite it.
        var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }

    private TextBox Text(string key)
    {
        // Every text key used here must exist in quotes.form.json. A missing one throws at first
        // use rather than returning null.
        return Form.Field<TextBox>(key) ?? throw new InvalidOperationException($"quotes.form.json has no text field '{key}'.");
    }
}
