using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The billing queue, its choices drawn from <c>billing.view.json</c>.
///
/// Two commands, and they split so the edit is not a bulk action: <c>Edit</c> is
/// the blade's — it hands the highlighted row's charge to <see cref="EditRequested"/> —
/// and <c>Generate invoice</c> raises the picked charges into Accounting as one
/// draft (<see cref="GenerateAsync"/>).
/// </summary>
public sealed partial class BillingPage : Grid, ICollapseAware
{
    /// <summary>
    /// The page says the store is missing instead of silently listing nothing.
    /// </summary>
    public const string NoStore = "No database is connected, so there are no charges to bill.";

    /// <summary>The generated menu's item name — the slug of <c>Generate invoice</c>.</summary>
    public static readonly string GenerateCommand = MainView.Slug("Generate invoice");

    /// <summary>
    /// The invariant culture, for amounts and quantities, so they read the same
    /// in every locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private readonly BillingService? _service;

    /// <summary>
    /// Builds the page on a service.
    /// </summary>
    public BillingPage(BillingService service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("billing.view.json"), new BillingRecords(this));
        // The generate task goes to the shell rather than being awaited in the handler, so
        // failures surface where the shell observes the task.
        View.FootActionInvoked += _ => Working?.Invoke(GenerateAsync());
        View.List.TicksChanged += OnTicks;

        // Edit is the blade's own command, for the highlighted row.
        View.Frame.ActionInvoked += name =>
        {
            // Only the edit action is handled here, and only with a highlighted row; ticked rows
            // play no part, which keeps Edit from acting on many charges.
            if (name == "edit" && Selected is { } row)
            {
                EditRequested?.Invoke(row.Charge);
            }
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0, 1, 1);
        Show(Array.Empty<BillingRow>());
    }

    /// <summary>The UI thread's dispatcher, which requeried rows are shown on.</summary>
    public FrameDispatcher Ui { get; set; }

    /// <summary>The width below which the view collapses — the view's own.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>
    /// Hands the shell the task a foot action started, to run off the event thread.
    /// </summary>
    public event Action<Task>? Working;

    /// <summary>Asks the shell to open the given charge for editing.</summary>
    public event Action<Charge>? EditRequested;

    public MainView View { get; }
    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public SegmentedControl State => View.Strip.Segments;
    public Button Generate => View.Foot.FootAction;

    public BillingRow? Selected => View.Selected as BillingRow;
    public string FootLine => View.Foot.Text;

    /// <summary>
    /// The refusal the picked rows brought, named before anything is raised;
    /// <see langword="null"/> while nothing is picked.
    /// </summary>
    public string? PickRefusal { get; private set; }

    public Dialog? RaisedDialog { get; private set; }

    public BillingOutcome? LastOutcome { get; private set; }

    public string Pattern => Frame.Pattern;
    public IReadOnlyList<string> Problems => View.Problems;

    /// <summary>
    /// What the contract marks that this page does not draw yet: the library's
    /// list for the view, then the page's own two.
    /// </summary>
    public IReadOnlyList<string> NotDrawn
    {
        get
        {
            IReadOnlyList<string> library = DrayageContracts.ViewNotDrawn(View.Contract);

            int i = 0;
            // Two slots beyond the library's list hold the page's own lines, which always come
            // last.
            string[] lines = new string[library.Count + 2];
            foreach (var line in library)
            {
                lines[i++] = line;
            }

            lines[i++] = "blade.actions[Edit].opens: 'this line focused' — the record opens on its Charges tab; CollectionTab cannot focus a row yet (AB#3513)";
            lines[i++] = "columns[state].value: ' · {invoiceId}' after Invoiced — the State column is also the Pending | Invoiced filter, so the id is read in the blade's Invoice pair (AB#3223)";

            return lines;
        }
    }

    /// <summary>
    /// The ticked rows, in the order they are drawn. Empty on a page before it
    /// has a view.
    /// </summary>
    public IReadOnlyList<BillingRow> Picked =>
        View is { } v ? [.. v.Ticked.Cast<BillingRow>()] : Array.Empty<BillingRow>();

    /// <summary>
    /// Re-queries the rows off the UI thread, then puts them back on it.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // With no service the page lists nothing rather than failing; Show then sets the NoStore
        // message.
        var rows = _service is null
                ? Array.Empty<BillingRow>()
                : await _service.ListAsync(ct).ConfigureAwait(false);

        // ListAsync resumed off the UI thread because of ConfigureAwait(false), so the switch back
        // is needed before Show touches the grid.
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    /// <summary>
    /// Shows the given rows under the current state. Synchronous — nothing here
    /// touches data — so a test can page over both states without spinning the
    /// requery machinery.
    /// </summary>
    public void Show(IReadOnlyList<BillingRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // An empty queue on a page with a service is not a missing connection —
        // say so rather than repeating NoStore.
        View.List.EmptyMessage = _service is null
                ? NoStore
                : "Nothing in this state.";
        // Ticks are cleared before the new rows go in, so a requery never carries picks over to
        // rows that may have changed state.
        Grid.ClearTicks();
        View.Show([.. rows.Cast<object>()]);
        // OnTicks is called by hand because clearing ticks here is not relied on to raise
        // TicksChanged; it resets the refusal and foot line to the empty pick.
        OnTicks();
    }

    /// <summary>
    /// Follows the ticked rows: the foot restates what is picked, and the
    /// refusal is named in words before anything is raised.
    /// </summary>
    private void OnTicks()
    {
        var picked = Picked;
        // Refusal is asked only when at least one row is ticked, so a null PickRefusal always
        // means nothing is picked.
        PickRefusal = picked.Count == 0 ? null : BillingService.Refusal(picked);

        // The reason above the grid stands only while something is ticked: an
        // untouched page has nothing refused, so it has nothing to name.
        Frame.ShowRuleNote(PickRefusal);
        View.Foot.Text = FootText();
    }

    /// <summary>
    /// The foot line: the contract's shown line and its right-hand text, with
    /// their tokens filled from the page and joined by a dot.
    /// </summary>
    private string FootText()
    {
        var contract = View.Contract;
        // Empty or missing halves are dropped before joining, so a foot with only one part carries
        // no stray separator.
        return string.Join(
                " · ",
                new[]
                {
                        contract.ShownLine is { } t ? MainViewContract.Fill(t, Token) : null,
                        contract.FootRight.Length > 0 ? MainViewContract.Fill(contract.FootRight, Token) : null
                }.Where(s => s is { Length: > 0 }));

        // Tokens the page does not know return null, leaving Fill to decide what stays in the
        // text.
        string? Token(string token) => token switch
        {
            "count" => View.Source.Count.ToString("N0", Invariant),
            "shown" => Grid.Items.Count.ToString("N0", Invariant),

            _ when contract.Derived.ContainsKey(token) =>
                    BillingRecords.DerivedOf(token, View.Source, Picked),

            _ => null
        };
    }

    /// <summary>
    /// Raises the picked charges into Accounting as one draft. A no-op with no
    /// service.
    /// </summary>
    public async Task GenerateAsync(CancellationToken ct = default)
    {
        if (_service is null)
        {
            return;
        }

        // The ids are taken from Picked at the moment of raising, in drawn order; the refusal
        // shown on tick is advisory and the service decides again here.
        var outcome = await _service.RaiseAsync(
                [.. Picked.Select(r => r.Charge.Id)],
                ct).ConfigureAwait(false);

        // Back on the event thread before the dialog and the re-queried rows land.
        await FrameSwitch.SwitchTo(Ui);
        LastOutcome = outcome;
        ShowOutcome(outcome);
        // Requery runs after the dialog is shown, so the user reads the outcome while the queue
        // reloads; the raised charges then leave the Pending list.
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells the user whether the invoice was raised and where the charges went,
    /// or why it was not.
    /// </summary>
    private void ShowOutcome(BillingOutcome outcome)
    {
        var message = new TextBlock
        {
            FontSize = 12.5f,
            Text = outcome.Raised
                ? $"{outcome.InvoiceId} raised in Accounting as a draft: {outcome.Count} "
                  + $"{(outcome.Count == 1 ? "charge" : "charges")}, "
                  + $"net {outcome.Net.ToString("N2", Invariant)}, from "
                  + $"{string.Join(", ", outcome.Records)}. Accounting owns it from here."
                : outcome.Refusal ?? string.Empty
        };

        var dlg = new Dialog
        {
            Title = outcome.Raised ? "Invoice raised" : "Invoice not raised",
            TitleGlyph = ModuleShell.GlyphFor("output"),
            Width = 460f,
            Content = message
        };

        // The dialog's only way out is Done; closing clears RaisedDialog through the callback
        // passed to ShowDialog.
        var done = new Button { Text = "Done", Variant = default };
        done.Clicked += dlg.Close;
        dlg.Buttons.Add(done);

        RaisedDialog = dlg;
        // With no scene the dialog is built and kept in RaisedDialog but never shown, and the
        // callback never clears it.
        Scene?.ShowDialog(dlg, () => RaisedDialog = null);
    }

    /// <summary>
    /// Hands the page's whole bounds to the view.
    /// </summary>
    public override void Layout()
    {
        // The view takes the full bounds before the base layout runs, so the single star cell
        // holds what the view already arranged.
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>
    /// The payload line — the quantity, unit and rate a charge is billed on.
    /// </summary>
    public static string Basis(Charge c) =>
            $"{c.Qty.ToString("0.##", Invariant)} {(c.Unit.Length > 0 ? c.Unit : "each")} × {c.Rate.ToString("0.00", Invariant)}";

    /// <summary>
    /// The billed amount — the charge's own sum, never recomputed here. A
    /// <c>Discount</c> is shown in brackets.
    /// </summary>
    public static string Amount(Charge c) =>
            c.Direction == ChargeDirection.Discount
                    ? $"({c.Amount.ToString("N2", Invariant)})"
                    : c.Amount.ToString("N2", Invariant);

    /// <summary>
    /// Where the rate came from, in words — read from the prefix the rater
    /// wrote — with the record the charge moved from when there is one.
    /// </summary>
    public static string Provenance(Charge c)
    {
        // Prefixes are matched ordinally and in order: an Unrated text is kept whole, "Rated by X"
        // reads "rated from X", any other text is kept, and an empty one reads "typed".
        var prefix = c.Provenance.StartsWith("Unrated", StringComparison.Ordinal)
                ? c.Provenance
                : c.Provenance.StartsWith("Rated by ", StringComparison.Ordinal)
                        ? "rated from " + c.Provenance["Rated by ".Length..]
                        : c.Provenance.Length > 0
                                ? c.Provenance
                                : "typed";

        // A moved charge gains its source, such as "typed, from R-12"; a null or empty MovedFrom
        // adds nothing.
        return c.MovedFrom is { Length: > 0 } moved ? $"{prefix}, from {moved}" : prefix;
    }

    /// <summary>
    /// Resolves one column's text from a row.
    /// </summary>
    public static string Cell(BillingRow row, string key) =>
            BillingRecords.CellOf(row, key);
}
