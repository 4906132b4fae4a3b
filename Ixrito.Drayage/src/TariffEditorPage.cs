using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// The record editor for one tariff. The markup form draws Identity
/// (id, Direction, Party narrowed to the direction's organizations,
/// Market, the Effective range, Note and the derived Kind text) and
/// Rates, the CollectionTab over this tariff's own rates (none until it
/// is saved; its New-rate act raises NewRateRequested).
public sealed class TariffEditorPage : Grid
{
    public const string RatesTab = "Rates";
    public const string NewRateAct = "New rate";

    private readonly TariffService _service;
    private IReadOnlyList<OrganizationSummary> _customers = Array.Empty<OrganizationSummary>();
    private IReadOnlyList<OrganizationSummary> _vendors = Array.Empty<OrganizationSummary>();
    private TariffStatus _status;

    public TariffEditorPage(TariffService service, Tariff? tariff)
    {
        _ = service ?? throw new ArgumentNullException(nameof(service));
        _service = service;
        Editing = tariff;
        _status = tariff?.Status ?? TariffStatus.Draft;
        Form = RecordForm.Build(DrayageContracts.Form("tariffs.form.json"), create: tariff is null);
        Form.Frame.RecordNoun = "tariff";
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));
        Direction.SelectionChanged += _ =>
        {
            ShowParties();
            ShowDerived();
        };
        Party.SelectionChanged += _ => ShowDerived();
        var ratesTab = Rates;
        if (ratesTab is not null)
            ratesTab.ActRequested += (act, _) =>
            {
                if (act == NewRateAct && Editing is { } e)
                    NewRateRequested?.Invoke(e);
            };
        RowSpacing = ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    /// The UI context the loads and saves return to.
    public FrameDispatcher Ui { get; set; } = null!;

    /// The generated record's surface.
    public RecordForm Form { get; }

    /// The loaded tariff — null for a new one.
    public Tariff? Editing { get; private set; }

    /// The refusal the service returned, or null.
    public string? Refusal { get; private set; }

    public event Action<bool>? Closed;
    public event Action<Task>? Working;

    /// Opening a rate's page is the host's; the tariff rides along.
    public event Action<Tariff>? NewRateRequested;

    public TariffStatus Status => _status;
    public TextBlock Id => Form.Field<TextBlock>("id");
    public ComboBox Direction => Form.Field<ComboBox>("dir");
    public LookupBox Party => Form.Field<LookupBox>("party");
    public LookupBox Market => Form.Field<LookupBox>("market");
    public DatePicker From => Form.Field<DatePicker>("from");
    public DatePicker To => Form.Field<DatePicker>("to");
    public TextBox Note => Form.Field<TextBox>("note");
    public CollectionTab? Rates => Form.Collection(RatesTab);

    /// What this page does not draw from the contract — the form's, and
    /// rowOpens until CollectionTab raises a row-open event.
    public IReadOnlyList<string> NotDrawn =>
        [.. DrayageContracts.FormNotDrawn(Form.Contract),
         "Rates › rowOpens: opening a rate from its row needs a row-open event CollectionTab does not raise yet (AB#3513); Rates' Edit opens it meanwhile"];

    /// Direction's selection; null for an unreadable value.
    public TariffDirection? SelectedDirection =>
        Enum.TryParse<TariffDirection>(Direction.SelectedItem, out var d) ? d : null;

    /// Data first, then the one trip back onto the UI context. The party
    /// choices load for both directions; the rate lines come from the
    /// tariff list.
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Both party lists load up front so that changing Direction can re-narrow Party without
        // another trip to the service.
        var customers = await _service.PartyChoicesAsync(TariffDirection.Income, ct).ConfigureAwait(false);
        var vendors = await _service.PartyChoicesAsync(TariffDirection.Cost, ct).ConfigureAwait(false);
        var markets = await _service.MarketChoicesAsync(ct).ConfigureAwait(false);
        // A new tariff has no id yet, so it shows no rate lines; a saved tariff missing from the
        // list also shows none rather than failing.
        var lines = Editing is null
            ? (IReadOnlyList<TariffRateLine>)Array.Empty<TariffRateLine>()
            : (await _service.ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(r => r.Tariff.Id == Editing.Id)?.Lines
              ?? Array.Empty<TariffRateLine>();
        // Everything above runs off the UI context because of ConfigureAwait(false); every control
        // and field write below must come after this switch.
        await FrameSwitch.SwitchTo(Ui);
        _customers = customers;
        _vendors = vendors;
        SetRows(Market, markets.Select(p => Row(("locode", p.Locode), ("name", p.Name))));
        Rates?.Show(lines.Select(l => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["id"] = l.Rate.Id,
            ["pair"] = l.Pair,
            ["price"] = RatesPage.Price(l.Rate.Price),
            ["from"] = RecordDates.Of(l.Rate.From),
        }));
        // Editing is captured into a local so the form-load callback reads the same tariff
        // throughout.
        var tariff = Editing;
        Form.Frame.LoadRecord(() =>
        {
            Direction.SelectedIndex = tariff is null ? -1 : Direction.Items.IndexOf(tariff.Direction.ToString());
            // Party's candidates depend on Direction, so they are rebuilt before the held party id
            // is set; otherwise the id would be cleared as not among the rows.
            ShowParties(); // the row needs the direction at hand
            Party.SelectedId = tariff?.PartyOrganizationId;
            // An empty market string counts as no market, so the lookup shows nothing selected
            // instead of a blank id.
            Market.SelectedId = tariff?.Market is { Length: > 0 } m ? m : null;
            From.SelectedDate = tariff?.From;
            To.SelectedDate = tariff?.To;
            Note.Text = tariff?.Note ?? "";
        });
        if (tariff is not null) Id.Text = tariff.Id;
        // Kind and the header are derived from the fields just loaded, so they are refreshed only
        // after the form holds them.
        ShowDerived();
        ShowStatus();
        Form.RefreshSave();
    }

    /// The party candidates narrow to the selected direction; the held
    /// pick stays when it is still among them.
    private void ShowParties()
    {
        // The pick is kept only if the new candidate list still has it; switching Customer to
        // Vendor with a customer picked clears Party.
        var held = Party.SelectedId;
        var choices = SelectedDirection switch
        {
            TariffDirection.Income => _customers,
            TariffDirection.Cost => _vendors,
            _ => Array.Empty<OrganizationSummary>(),
        };
        SetRows(Party, choices.Select(o => Row(("organizationId", o.Id), ("name", o.TradingName ?? o.Name))));
        Party.SelectedId = choices.Any(o => o.Id == held) ? held : null;
    }

    /// What is shown now.
    public TariffDraft Read() =>
        new(Editing?.Id,
            SelectedDirection,
            Party.SelectedId is { Length: > 0 } p ? p : null,
            Market.SelectedId ?? "",
            From.SelectedDate,
            To.SelectedDate,
            Note.Text);

    /// Saves. New is an insert.
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Editing is null exactly for a record never saved, which is what decides insert over
        // update.
        var saved = await _service.SaveAsync(Read(), create: Editing is null, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // A null Tariff in the result means the service refused; its message is shown and the page
        // stays open.
        if (saved.Tariff is null)
        {
            Refusal = saved.Refusal;
            // A refusal with no message still shows the rule, with empty text.
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }
        // A successful save clears any earlier refusal before the page closes with true.
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    /// Moves to another state — the service's one way to change it.
    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A state change needs a saved tariff and a name that parses as a TariffStatus; anything
        // else is ignored without calling the service.
        if (Editing is null || !Enum.TryParse<TariffStatus>(to, out var status)) return;
        var moved = await _service.MoveAsync(Editing.Id, status, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (moved.Tariff is null)
        {
            Refusal = moved.Refusal;
            Form.Frame.ShowSaveRule(moved.Refusal ?? "", true);
            return;
        }
        Refusal = null;
        // Only Status and ChangedAt are taken from the moved tariff; the other edited fields on
        // screen stay as they are.
        Editing = Editing with { Status = moved.Tariff.Status, ChangedAt = moved.Tariff.ChangedAt };
        _status = moved.Tariff.Status;
        ShowStatus();
    }

    /// The record's state, shown after loads and moves.
    private void ShowStatus()
    {
        // A new tariff shows no state; any state other than the three named gets the Info tone.
        Form.ShowStatus(Editing is null ? null : _status.ToString(), state => state switch
        {
            "Active" => StatusTone.Success,
            "Draft" => StatusTone.Warning,
            "Archived" => StatusTone.Neutral,
            _ => StatusTone.Info,
        });
    }

    /// The record's header and the derived Kind text.
    public void ShowDerived()
    {
        Form.Frame.ShowHeader(Editing is null ? "New tariff" : Editing.Id, Form.Contract.Subline, null);
        SetReadOnly("Identity", "Kind", Kind(SelectedDirection, Party.SelectedId));
    }

    /// Kind reads the direction and the party — a party on a customer
    /// tariff counts it a customer one, on a vendor tariff a vendor one;
    /// without one the tariff is standard.
    public static string Kind(TariffDirection? direction, string? party) =>
        party is not { Length: > 0 } ? "Standard" : direction switch
        {
            TariffDirection.Income => "Customer",
            TariffDirection.Cost => "Vendor",
            _ => "—",
        };

    /// What the Kind line reads now.
    public string KindShown => ReadOnlyText("Identity", "Kind") ?? "";

    /// A read-only label/value pair changes its text in place.
    private void SetReadOnly(string section, string label, string text)
    {
        var value = FindReadOnly(section, label);
        if (value is not null) value.Text = text;
    }

    private string? ReadOnlyText(string section, string label) => FindReadOnly(section, label)?.Text;

    /// <summary>
    /// Searches every tab's sections depth-first for a panel whose first two children are a Label
    /// with this text and a TextBlock, and returns that TextBlock.
    /// </summary>
    private TextBlock? FindReadOnly(string section, string label)
    {
        foreach (var tab in Form.Contract.Tabs)
            foreach (var (s, card) in Form.SectionFrames(tab.Label))
            {
                // Only the named section is searched, so the same label in another section is
                // never matched.
                if (s != section) continue;
                var stack = new Stack<UiElement>([card]);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    // The first match found wins; with no match the caller's update or read
                    // quietly does nothing.
                    if (node is StackPanel { Children: [Label l, TextBlock v, ..] } && l.Text == label) return v;
                    foreach (var child in node.Children) stack.Push(child);
                }
            }
        return null;
    }

    public override void Layout()
    {
        // The frame is given the current width before the base layout so its width-dependent
        // arrangement is in place when children are measured.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private static void SetRows(LookupBox? box, IEnumerable<Dictionary<string, string>> rows)
    {
        // A field missing from the form is skipped rather than throwing.
        if (box is null) return;
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(params (string Field, string Value)[] fields) =>
        fields.ToDictionary(f => f.Field, f => f.Value, StringComparer.Ordinal);
}
