using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The rate editor — the shell around one <see cref="RecordForm"/>, the live header and the
/// read-only values each pick re-derives (the rate kind, the endpoint kinds, their ports, where
/// the empty goes). The header's first line is the id, with "origin → destination" once both
/// ends carry a ref; the second line is the tariff's subline; the state word rides along.
///
/// Save reads the form, hands the rate to <see cref="RateService"/> and, on a refusal, keeps the
/// page and shows the reason; on a store it marks the form saved and raises <see cref="Closed"/>.
/// </summary>
public sealed class RateEditorPage : Grid
{
    private readonly RateService _service;

    /// <summary>The form this page draws.</summary>
    public RecordForm Form { get; }

    /// <summary>The rate being edited; null while creating.</summary>
    public Rate? Editing { get; }

    /// <summary>The tariff a new rate starts on; null when editing.</summary>
    public string? CarriedTariff { get; }

    /// <summary>The dispatcher the page returns to after its awaits; the window's closing state
    /// flows through <see cref="Closed"/>.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The store's reason when the last Save was refused; null after an accepted save.</summary>
    public string? Refusal { get; private set; }

    /// <summary>
    /// The combo items must be the enum names so that TypeOf reads them back.
    /// </summary>
    public static string TypeText(RateEndpointType t) => t.ToString(); // "Port" | "Facility" | "Zone" | "Site" | "None"

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric text.
    /// </summary>
    public static RateEndpointType? TypeOf(string? text)
        => Enum.TryParse<RateEndpointType>(text, out var t) ? t : null;

    public static string ReturnText(RateReturnType t) => t switch
    {
        RateReturnType.SameAsOrigin => "Same as origin",
        RateReturnType.Terminal => "Terminal",
        RateReturnType.Port => "Port",
        _ => "None",
    };

    /// <summary>
    /// This is the inverse of ReturnText; null and any other text read as None.
    /// </summary>
    public static RateReturnType ReturnOf(string? text) => text switch
    {
        "Same as origin" => RateReturnType.SameAsOrigin,
        "Terminal" => RateReturnType.Terminal,
        "Port" => RateReturnType.Port,
        _ => RateReturnType.None,
    };

    /// <summary>The price card's basis read-back, the contract's "Basis" options'
    /// (contract/rates.form.json#Price).</summary>
    public static PriceBasis BasisOf(string? text) => text switch
    {
        "Container scale" => PriceBasis.ContainerScale,
        "Per mile" => PriceBasis.PerMile,
        _ => PriceBasis.Flat,
    };

    public RateEditorPage(RateService service, Rate? rate, string? tariffId = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = rate;
        // Only a new rate carries a tariff in; when editing, the rate's own tariff is used.
        CarriedTariff = rate is null ? tariffId : null; // New rate follows Filing (tariff.id)
        Form = RecordForm.Build(DrayageContracts.Form("rates.form.json"), rate is null);
        Form.Frame.RecordNoun = "rate";
        // Cancel and Back both close without saving, with false.
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);   // no chrome: the window's Cancel button
        Form.Frame.BackRequested += () => Closed?.Invoke(false);     // Back is the window's too (undrawn on a page)
        // With no Working handler the null-conditional call skips its argument too, so SaveAsync
        // is never started; the host must subscribe for Save to do anything.
        Form.Frame.SaveRequested += () =>
            Working?.Invoke(SaveAsync());

        // Every pick re-derives the header and the read-only values.
        foreach (var key in new[] { "tariff", "origin.type", "dest.type", "return.type", "origin.port",
            "origin.facility", "origin.zone", "dest.port", "dest.facility", "dest.zone", "return.facility",
            "return.port" })
        {
            var picker = Form.Field<ComboBox>(key);
            // A key the contract draws no picker for is skipped.
            if (picker is not null) picker.SelectionChanged += _ => ShowDerived();
        }

        // The frame fills the page.
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    /// <summary>Loads the choices, the other rates and the endpoint labels, fills the lookups, then
    /// loads the record into the form and derives the header.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var choices = await _service.ChoicesAsync(ct).ConfigureAwait(false);
        var others = await _service.AllAsync(ct).ConfigureAwait(false);
        var label = await _service.LabelsAsync(ct).ConfigureAwait(false);
        // The three service reads run off the dispatcher; every field and control below is touched
        // only after returning to Ui.
        await FrameSwitch.SwitchTo(Ui);
        _choices = choices;
        _others = others;
        _label = label;
        SetRows(Tariff, choices.Tariffs.Select(t => Row(("id", t.Id), ("party", t.PartyOrganizationId ?? ""), ("dir", t.Direction.ToString()))));
        SetRows(Charge, choices.Charges.Select(c => Row(("code", c.Code), ("name", c.Name))));
        foreach (var end in new[] { "origin", "dest" })
        {
            SetRows(Form.Field<LookupBox>(end + ".port"), choices.Ports.Select(p => Row(("locode", p.Locode), ("name", p.Name))));
            SetRows(Form.Field<LookupBox>(end + ".facility"), choices.Terminals.Select(t => Row(("_id", t.Id), ("name", t.Name), ("port", t.PortLocode))));
            SetRows(Form.Field<LookupBox>(end + ".zone"), choices.Zones.Select(z => Row(("id", z.Id), ("name", z.Name))));
        }
        SetRows(Form.Field<LookupBox>("return.facility"), choices.Terminals.Select(t => Row(("_id", t.Id), ("name", t.Name), ("port", t.PortLocode))));
        SetRows(Form.Field<LookupBox>("return.port"), choices.Ports.Select(p => Row(("locode", p.Locode), ("name", p.Name))));
        // The lookups are filled before the record's ids are set into them. Selection events fire
        // ShowDerived while the record is half loaded, so the final ShowDerived below is what
        // settles the header.
        Form.Frame.LoadRecord(() =>
        {
            var r = Editing;
            Id.Text = r?.Id ?? "";
            // The id can be typed only when creating.
            Id.IsEnabled = r is null;
            Tariff.SelectedId = r?.TariffId ?? CarriedTariff;
            Charge.SelectedId = r?.ChargeCode;
            From.SelectedDate = r?.From;
            To.SelectedDate = r?.To;

            LoadEnd("origin", OriginType, r?.Origin);
            LoadEnd("dest", DestinationType, r?.Destination);
            // A new rate, or one without a return, starts on "Same as origin".
            ReturnType.SelectedIndex = ReturnType.Items.IndexOf(ReturnText(r?.Return?.Type ?? RateReturnType.SameAsOrigin));
            if (r?.Return is { Type: RateReturnType.Terminal } rt1)
                Form.Field<LookupBox>("return.facility")!.SelectedId = rt1.Ref;
            if (r?.Return is { Type: RateReturnType.Port } rt2)
                Form.Field<LookupBox>("return.port")!.SelectedId = rt2.Ref;

            // A new rate starts on Flat with every amount empty.
            var p = r?.Price ?? new RatePrice(PriceBasis.Flat, null, null, null, null);
            Basis.SelectedIndex = Basis.Items.IndexOf(RatesPage.Basis(p.Basis));
            Flat.Text = p.Flat is { } fl ? Money(fl) : "";
            PerMile.Text = p.PerMile is { } pm ? pm.ToString("0.00", CultureInfo.InvariantCulture) : "";
            Minimum.Text = p.Minimum is { } mi ? Money(mi) : "";
            Scale.SetValue(p.ScaleList.Select(s => new ScaleEntry(s.Equipment, Money(s.Amount))));
        });
        // This runs after _choices, _others and _label are set, because the tariff match, PortOf
        // and the labels read them.
        ShowDerived();
        Form.RefreshSave();
    }

    private void LoadEnd(string end, ComboBox type, RateEndpoint? value)
    {
        // -1 clears the selection when the rate has no such endpoint.
        type.SelectedIndex = value is null ? -1 : type.Items.IndexOf(TypeText(value.Type));
        if (value is not null)
        {
            // The ref goes into the lookup matching the endpoint's type. A None type has no
            // lookup, so its ref is not shown.
            var lookup = EndLookup(end, value.Type);
            if (lookup is not null) lookup.SelectedId = value.Ref;
        }
    }

    /// <summary>The lookup a typed endpoint carries its ref in — Port, Facility, Zone or Site; null
    /// for any other type.</summary>
    public LookupBox? EndLookup(string end, RateEndpointType type) => type switch
    {
        RateEndpointType.Port => Form.Field<LookupBox>(end + ".port"),
        RateEndpointType.Terminal => Form.Field<LookupBox>(end + ".facility"),
        RateEndpointType.Zone => Form.Field<LookupBox>(end + ".zone"),
        RateEndpointType.Site => Form.Field<LookupBox>(end + ".site"),
        _ => null,
    };

    public TextBox Id => Form.Field<TextBox>("id");
    public LookupBox Tariff => Form.Field<LookupBox>("tariff");
    public LookupBox Charge => Form.Field<LookupBox>("charge");
    public DatePicker From => Form.Field<DatePicker>("from");
    public DatePicker To => Form.Field<DatePicker>("to");
    public ComboBox OriginType => Form.Field<ComboBox>("origin.type");
    public ComboBox DestinationType => Form.Field<ComboBox>("dest.type");
    public ComboBox ReturnType => Form.Field<ComboBox>("return.type");
    public ComboBox Basis => Form.Field<ComboBox>("price.basis");
    public TextBox Flat => Form.Field<TextBox>("price.flat");
    public ScaleTable Scale => Form.Field<ScaleTable>("price.scale");
    public TextBox PerMile => Form.Field<TextBox>("price.perMile");
    public TextBox Minimum => Form.Field<TextBox>("price.minimum");

    /// <summary>Saves. On a refusal the page stays: <see cref="Refusal"/> holds the reason and Save
    /// shows it; on a store the form is marked saved and <see cref="Closed"/> fires with true.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var rate = Read();
        var saved = await _service.SaveAsync(rate, Editing is null, ct).ConfigureAwait(false);
        // Refusal, the header and the frame are UI state, so they change only after resuming on
        // Ui.
        await FrameSwitch.SwitchTo(Ui); // async continuation resumes on the host's pump
        if (!saved.Stored)
        {
            Refusal = saved.Refusal;
            // The header and the read-only values are re-derived against what was just sent.
            ShowDerived();
            // A refusal without a reason shows an empty rule.
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    /// <summary>Raised with the closing question's answer — true after a save, false on Cancel (the
    /// no-chrome window's Cancel button) or Back (the page's own, undrawn).</summary>
    public event Action<bool>? Closed;

    /// <summary>Hands the running save to the host, which shows it as an op (transportation/shared/ui.md).</summary>
    public event Action<Task>? Working;

    /// <summary>
    /// These empty defaults let ShowDerived run from a selection event before LoadAsync finishes.
    /// Until then a label is just the endpoint's ref.
    /// </summary>
    private RateChoices _choices = new([], [], [], [], []);
    private IReadOnlyList<Rate> _others = [];
    private Func<RateEndpoint, string> _label = e => e.Ref;

    /// <summary>The state word <see cref="RateService.Status"/> gives the current values against the
    /// other rates; empty before the first derivation.</summary>
    public string State { get; private set; } = "";

    /// <summary>The header's first line — the id, or "id · origin → destination" once both ends carry a ref.</summary>
    public string HeaderTitle { get; private set; } = "";

    /// <summary>The header's second line — the tariff's subline; empty without a tariff.</summary>
    public string HeaderSubline { get; private set; } = "";

    /// <summary>What the contract has no control for in this slice (contract/rates.form.json#notDrawn)
    /// — plain words, no ND: the contract's own list, then this page's three.</summary>
    public IReadOnlyList<string> NotDrawn
    {
        get
        {
            // The list is built anew on each read.
            return [
                .. DrayageContracts.FormNotDrawn(Form.Contract),
                "Origin/Destination › City: the State and City lookups read STATES and CITY_POSTAL, the city-to-postal-code table not loaded yet (AB#3501)",
                "Origin/Destination › Site: the Company filter and the Site lookup read SITES across organizations, which needs Accounting's sites by id (AB#3483)",
                "Coverage: one row per postal code the destination covers, fires or shadowed — slice 4 (AB#3484); drawn empty meanwhile",
            ];
        }
    }

    // --- Read for save (contract/rates.form.json#Save_rule via shared/ui.md#save) ---

    /// <summary>The values as the form holds them: each endpoint's ref comes off its type's lookup;
    /// the price is the chosen regime with empty boxes null.</summary>
    public Rate Read()
    {
        var basis = BasisOf(Basis.SelectedItem);
        return new Rate(
            Id: Id.Text.Trim(),
            TariffId: Tariff.SelectedId ?? "",
            ChargeCode: Charge.SelectedId ?? "",
            Origin: ReadEnd("origin", OriginType),
            Destination: ReadEnd("dest", DestinationType),
            Price: ReadPrice(),
            From: From.SelectedDate,
            To: To.SelectedDate,
            Return: ReadReturn(),
            ChangedAt: Editing?.ChangedAt); // the ref the save guards (workspace.md#two-kinds-of-write-behind)
    }

    private RateEndpoint? ReadEnd(string end, ComboBox type)
    {
        // Enum.TryParse fails on null, so an unselected type yields no endpoint.
        if (TypeOf(type.SelectedItem) is not { } t) return null; // no type chosen → no endpoint
        // The ref is empty when the type has no lookup (None) or nothing is picked.
        return new RateEndpoint(t, EndLookup(end, t)?.SelectedId ?? "", "");
    }

    private RateReturn? ReadReturn()
    {
        // Any unrecognised text reads as None, so Read always carries a RateReturn, never null.
        var t = ReturnOf(ReturnType.SelectedItem);
        return t switch
        {
            RateReturnType.Terminal => new RateReturn(t, Form.Field<LookupBox>("return.facility")?.SelectedId ?? ""),
            RateReturnType.Port => new RateReturn(t, Form.Field<LookupBox>("return.port")?.SelectedId ?? ""),
            _ => new RateReturn(t, ""),
        };
    }

    /// <summary>Reads only the chosen regime's controls — the others clear. An empty or unparsable
    /// amount reads as none; scale rows without a positive amount are dropped.</summary>
    private RatePrice ReadPrice()
    {
        // Only the chosen basis's boxes are read and the others go out as null, so switching basis
        // drops the other amounts on save.
        return BasisOf(Basis.SelectedItem) switch
        {
            PriceBasis.ContainerScale => new RatePrice(
                PriceBasis.ContainerScale,
                null,
                [.. Scale.Value.Select(e => new ScalePrice(e.Row, Number(e.Amount) ?? 0)).Where(s => s.Amount > 0)],
                null, null),
            PriceBasis.PerMile => new RatePrice(
                PriceBasis.PerMile, null, null,
                Number(PerMile.Text), Number(Minimum.Text)),
            _ => new RatePrice(
                PriceBasis.Flat,
                Number(Flat.Text), null, null, null),
        };
    }

    /// <summary>
    /// Keys compare ordinally, and a repeated column name throws.
    /// </summary>
    private static Dictionary<string, string> Row(params (string Col, string Val)[] fields)
        => fields.ToDictionary(f => f.Col, f => f.Val, StringComparer.Ordinal);

    private static void SetRows(LookupBox? box, IEnumerable<Dictionary<string, string>> rows)
    {
        if (box is null) return;
        // The rows are replaced, not appended, so a second load does not duplicate them.
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    /// <summary>
    /// Commas are stripped and the invariant culture is used, so "1,250.50" reads as 1250.50. Null,
    /// blank or other text reads as null.
    /// </summary>
    private static decimal? Number(string? text)
        => decimal.TryParse(text?.Replace(",", "", StringComparison.Ordinal).Trim(),
            System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Two decimals, invariant, with no separators: 1250.5 shows as "1250.50", which Number reads
    /// back unchanged.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    // --- Derived display (contract/rates.form.json) ---

    /// <summary>The text a read-only value shows under a section's label; null when absent.</summary>
    public string? ReadOnlyText(string section, string label)
        => FindReadOnly(section, label)?.Text;

    /// <summary>Re-derives from the current values: the state against the other rates, the header's
    /// two lines, and the read-only values — the rate kind, the endpoint kinds, their ports and
    /// where the empty goes.</summary>
    public void ShowDerived()
    {
        var rate = Read();
        // The rate's own id is left out, so an edited rate is not weighed against its stored copy.
        State = RateService.Status(rate, _others.Where(o => o.Id != rate.Id));
        var tariff = _choices.Tariffs.FirstOrDefault(t => t.Id == rate.TariffId);
        var title = Title(rate);
        var subline = Subline(tariff);
        HeaderTitle = title;
        HeaderSubline = subline;
        Form.Frame.ShowHeader(HeaderTitle, HeaderSubline, State);
        // No tariff reads "—"; the standard tariff says it is the fallback.
        SetReadOnly("Charge", "Rate kind",
            tariff is null ? "—" : RatesPage.Kind(tariff) + (tariff.IsStandard ? " — the fallback" : ""));
        SetReadOnly("Origin", "Receipt type", EndKindText(rate.Origin));
        SetReadOnly("Destination", "Delivery type", EndKindText(rate.Destination));
        SetReadOnly("Origin", "Port", PortOf(rate.Origin));
        SetReadOnly("Destination", "Port", PortOf(rate.Destination));
        SetReadOnly("Return", "Empty goes", EmptyGoes(rate));
    }

    /// <summary>The header's first line ("R-001 · SHA → Port of LA" / "New rate") — the id, then the
    /// two ends' labels once both carry a ref.</summary>
    public string Title(Rate rate)
    {
        // While editing, the header keeps the stored id rather than the text box. While creating,
        // it shows the typed id or "New rate" when the box is empty.
        var id = Editing is null ? (rate.Id.Length > 0 ? rate.Id : "New rate") : Editing.Id;
        var origin = rate.Origin; // <-- the header names both ends once both pick
        var destination = rate.Destination;
        // Both refs must be non-empty; otherwise the header is the id alone.
        return origin is { Ref: { Length: > 0 } } && destination is { Ref: { Length: > 0 } }
            ? $"{id} · {_label(origin)} → {_label(destination)}"
            : id;
    }

    /// <summary>The header's second line: the contract's subline for the tariff's direction
    /// (rates.form.json); empty without a tariff or without a subline for it.</summary>
    public static string Subline(Tariff? tariff)
        => tariff is null ? "" : DrayageContracts.Keyed("rates.form.json", "subline", tariff.Direction.ToString()) ?? "";

    /// <summary>An endpoint kind's meaning in words; empty for an unknown kind, the value shows bare.</summary>
    public static string EndKindNote(string kind) => kind switch
    {
        "CY" => "container yard — the box is picked up or dropped at a terminal or port",
        "SD" => "store door — the box travels to or from a door",
        _ => "",
    };

    /// <summary>An endpoint card's read-only value words: <see cref="RateService.EndKind"/>, then its
    /// note after " · " when it has one.</summary>
    public static string EndKindText(RateEndpoint? end)
    {
        var label = RateService.EndKind(end);
        // For example "CY" becomes "CY · container yard — …", and a kind with no note shows bare.
        return EndKindNote(label) is { Length: > 0 } note ? $"{label} · {note}" : label;
    }

    // --- Reading back the read-only pickers' Choose logic (contract/rates.form.json) ---

    /// <summary>The Return card's "Empty goes" value (rates.form.json#Return): back to the origin on a
    /// round trip, to the chosen terminal or port (<see cref="RateService.ReturnLabel"/>), "— its own
    /// leg" for None, and "—" when nothing fits.</summary>
    public string EmptyGoes(Rate rate) => rate.Return?.Type switch
    {
        RateReturnType.SameAsOrigin when rate.Origin is { Ref: { Length: > 0 } } o => "back to " + _label(o) + " · round trip",
        RateReturnType.Terminal or RateReturnType.Port when RateService.ReturnLabel(rate, _label) is { Length: > 0 } l => l + " · repositioned",
        RateReturnType.None => "— its own leg",
        _ => "—",
    };

    /// <summary>The port of a facility endpoint's terminal (rates.form.json#Origin/Port); "—" otherwise.</summary>
    private string PortOf(RateEndpoint? end) => end is { Type: RateEndpointType.Terminal } t
        && _choices.Terminals.FirstOrDefault(x => x.Id == t.Ref) is { } x ? x.PortLocode : "—";

    private void SetReadOnly(string section, string label, string text)
    {
        var face = FindReadOnly(section, label);
        if (face is not null) face.Text = text;
    }

    /// <summary>The rate card's read-only values live in its section frames: walk the named section's
    /// frames for a panel whose first child is the label and whose second is the text. Null when absent.</summary>
    private TextBlock? FindReadOnly(string section, string label)
    {
        foreach (var tab in Form.Contract.Tabs)
            foreach (var f in Form.SectionFrames(tab.Label))
            {
                if (f.Item1 != section) continue;
                // This walks depth-first and returns the first matching panel. The section is
                // matched by name across every tab.
                var stack = new Stack<UiElement>([f.Item2]);
                while (stack.Count > 0)
                {
                    var el = stack.Pop();
                    if (el is StackPanel panel && el.Children is { Count: >= 2 } kids
                        && kids[0] is Label name && name.Text == label && kids[1] is TextBlock face)
                        return face;
                    foreach (var child in el.Children)
                        stack.Push(child);
                }
            }
        return null;
    }

    /// <summary>Hands the page's width to the frame before laying out.</summary>
    public override void Layout()
    {
        // The width goes to the frame before the base pass, so width-dependent arrangement applies
        // in this same layout.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }
}
