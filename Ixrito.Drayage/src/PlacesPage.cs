using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Ports & terminals — every place a container can be coupled to or gated through, the editor, and the
/// catalogue that seeds a list that is empty on a new database.
///
/// <para>Geometry and vocabulary come from <c>ports.view.json</c>.</para>
/// <list type="bullet">
///   <item>"Add from catalogue" is a header command; <see cref="OpenCatalogue"/> wires it.</item>
///   <item>the delete rule is <c>OPEN-DECISIONS D5</c> — <see cref="DeleteRule"/> names it verbatim in the
///         action's refusal, nothing deletes.</item>
/// </list>
///
/// <para>The editor is <c>PlaceEditorPage</c>, opened as a scene by the owner through
/// <see cref="EditorRequested"/>.</para>
/// </summary>
public sealed class PlacesPage : Grid, ICollapseAware
{
    /// <summary>The command that opens the bundled-catalogue dialog.</summary>
    public const string CatalogueCommand = "add-from-catalogue";

    /// <summary>The entity command whose refusal depends on the terminals of the row.</summary>
    public const string EntityCommand = "action-1";

    /// <summary>Why the delete action refuses — OPEN-DECISIONS D5, verbatim.</summary>
    public const string DeleteRule = "Removing a place a terminal or a lane still references is not decided yet (OPEN-DECISIONS D5).";

    /// <summary>The empty-table message when no database is connected.</summary>
    public const string NoStore = "No database is connected, so there are no places to list.";

    private readonly PlaceService _service;
    private readonly PlaceRecords _records;

    /// <summary>
    /// The terminals joined to each place on every draw, because a count is never a stored field.
    /// Left unbound, every place draws an empty count.
    /// </summary>
    public Func<IReadOnlyList<TerminalRow>>? Terminals { get; set; }

    /// <summary>The marshal the catalogue's continuations use. See <see cref="PlaceCatalogueDialog.Ui"/>.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The narrow-mode switch point, read and written through the view.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>
    /// A catalogue load, save or requery, handed to the owner to await.
    /// </summary>
    public event Action<Task>? Working;

    /// <summary>
    /// An add (<paramref name="place"/> null) or an edit was asked for; the owner opens the editor scene.
    /// </summary>
    public event Action<Place?>? EditorRequested;

    /// <param name="service">null gives an empty table with nothing connected.</param>
    public PlacesPage(PlaceService service)
    {
        _service = service;
        // Terminals is read on every call, so a later assignment takes effect; locodes are
        // normalised before comparing, and unbound gives an empty list.
        _records = new PlaceRecords(Terminal: locode => Terminals?.Invoke()
                                                            .Where(t => Application.Place.NormaliseLocode(t.Terminal.PortLocode) == locode)
                                                            .ToList() ?? new List<TerminalRow>());
        View = new MainView(DrayageContracts.View("ports.view.json"), _records);
        // The message depends only on whether a service was given at construction; it is not
        // updated later.
        View.List.EmptyMessage = service is null ? NoStore : "No place in your list yet. Add from the catalogue.";

        View.Frame.CommandInvoked += (name) =>
        {
            // Only the catalogue command is handled here; any other header command is ignored.
            if (name == CatalogueCommand) OpenCatalogue();
        };

        // The header's primary button adds; the row action "edit" edits the selected place.
        View.Frame.PrimaryInvoked += () => RequestEditor(null);
        View.Frame.ActionInvoked += (name) =>
        {
            // Edit does nothing with no selected row or when the selection is not a Place.
            if (name == "edit" && Selected is { } place) RequestEditor(place);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0, 1, 1);
        // Binding an empty set at once sets the enabled state of the catalogue and add buttons
        // before any query runs.
        Show(Array.Empty<Place>());
    }

    /// <summary>The record view — bands and one grid, every word in <c>ports.view.json</c>.</summary>
    public MainView View { get; }

    /// <summary>The repository the catalogue and the editor save through; null is nothing connected.</summary>
    public PlaceService Service => _service;

    /// <summary>The frame — header, filter and foot strips.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The grid, for a reader to assert against.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The filter strip.</summary>
    public FilterStrip Strip => View.Strip;

    /// <summary>The foot strip the tallies go into.</summary>
    public FootStrip Foot => View.Foot;

    /// <summary>The selected place. Edit reads this.</summary>
    public Place? Selected => View.Selected as Place;

    /// <summary>
    /// Every dotted path still skipped on the contract, named so the gap cannot pass unnoticed.
    /// </summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>The editor's entry.</summary>
    /// <remarks>
    /// Asks the owner to open the place editor scene (<see cref="EditorRequested"/>). Does not save: the
    /// editor saves through <c>PlaceService.SaveAsync</c>.
    /// </remarks>
    /// <param name="place">null adds, a place edits.</param>
    public void RequestEditor(Place? place)
    {
        // No service, no editor: a save with none would have nowhere to go.
        if (_service is not null) EditorRequested?.Invoke(place);
    }

    /// <summary>
    /// The catalogue dialog while it is open, or null.
    /// </summary>
    public PlaceCatalogueDialog? Catalogue { get; private set; }

    /// <summary>Opens the catalogue over this page and starts loading its candidates; null with no service.</summary>
    public PlaceCatalogueDialog? OpenCatalogue()
    {
        // Null means no dialog is shown and nothing is reported through Working.
        if (_service is null) return null;
        var dialog = new PlaceCatalogueDialog(_service) { Ui = Ui };
        // The dialog's work is routed out to this page's owner.
        dialog.Working += task => Working?.Invoke(task);
        // Every commit queues a requery, so the list reflects the added places.
        dialog.Committed += _ => Working?.Invoke(RequeryAsync());
        Catalogue = dialog;
        // With no scene the dialog is still created and loaded but never shown, and Catalogue
        // stays set because the close callback never runs.
        Scene?.ShowDialog(dialog, () => Catalogue = null);
        // Loading starts after the dialog is shown, and the task goes to the owner, so load
        // failures surface there.
        Task load = dialog.LoadAsync();
        Working?.Invoke(load);
        return dialog;
    }

    /// <summary>
    /// Loads the rows and binds them; ends on a frame-thread marshal.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null)
        {
            // Even with no service, binding happens after the switch so Show always runs on the
            // frame thread.
            await FrameSwitch.SwitchTo(Ui);
            Show(Array.Empty<Place>());
            return;
        }
        var rows = await _service.ListAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    /// <summary>
    /// Binds the rows and the tallies.
    /// </summary>
    public void Show(IReadOnlyList<Place> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The rows are copied, so later changes to the caller's list do not reach the view.
        View.Show(rows.ToArray());

        // Given a service, the catalogue command enables.
        if (Frame.HeaderCommands?.PrimaryItems.FirstOrDefault(i => i.Name == CatalogueCommand) is { } catalogue)
            catalogue.IsEnabled = _service is not null;

        // The add button enables on the same condition.
        if (Frame.PrimaryButton is { } add) add.IsEnabled = _service is not null;
    }

    /// <summary>Arranges the view.</summary>
    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>
    /// One cell by contract key, so a header and its column come from the same string.
    /// </summary>
    public string Cell(Place place, string key) => _records.CellOf(place, key);

    /// <summary>
    /// The page's answers to the frame — the columns, the search, the tallies, the sections.
    /// </summary>
    /// <param name="terminal">reads the terminals of one place by its normalised locode, for the count
    /// and for the Terminals section.</param>
    private sealed class PlaceRecords(Func<string, IReadOnlyList<TerminalRow>> Terminal) : IMainViewRecords
    {
        /// <summary>
        /// The bulk-delete decision lives in BulkDelete, which receives these records to ask its
        /// own questions.
        /// </summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string Cell(object row, string key)
        {
            return CellOf((Place)row, key);
        }

        public string CellOf(Place place, string key)
        {
            ArgumentNullException.ThrowIfNull(place);
            // An unknown key throws rather than drawing blank, so a contract column with no case
            // here is found at once.
            return key switch
            {
                "locode"    => place.Locode,
                "name"      => place.Name,
                "kind"      => PlaceFacts.KindLabel(place.Kind),
                "authority" => Dash(place.Authority),
                "termCell"  => PlaceFacts.TerminalCell(place, Terminal(place.Locode).Count),
                "country"   => Dash(place.Country),
                "tz"        => Dash(place.TimeZone),
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a column in ports.view.json."),
            };
        }

        /// <remarks>
        /// The search reads what <see cref="PlaceFacts.Matches"/> reads.
        /// </remarks>
        public bool Matches(object row, string search) => PlaceFacts.Matches((Place)row, search);

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            // The tally runs over the rows passed in, so it counts whatever subset the view hands
            // over; every row must be a Place.
            var p = PlaceTally.Of(rows.Cast<Place>().ToList());
            return token switch
            {
                "inList"   => p.InList.ToString("N0"),
                "seaports" => p.Seaports.ToString("N0"),
                "rail"     => p.Rail.ToString("N0"),
                "depots"   => p.Depots.ToString("N0"),
                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            // A pair with no key carries its literal text.
            if (pair.Key is null) return pair.Literal;
            return CellOf((Place)row, pair.Key);
        }

        public string Summary(object row) => PlaceFacts.Summary((Place)row, Terminal(((Place)row).Locode).Count);

        /// <remarks>
        /// Exactly one expanded section — Terminals.
        /// </remarks>
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            // Any section other than Terminals is empty; the label is compared exactly, case
            // included.
            if (section.Label != "Terminals") return Array.Empty<IReadOnlyList<string>>();

            return Terminal(((Place)row).Locode)
                .Select(t => (IReadOnlyList<string>)new[]
                {
                    $"{t.Terminal.Name} · {TerminalFacts.KindLabel(t.Terminal.Kind)}",
                    t.Operator?.TradingName ?? t.Operator?.Name ?? "—",
                    Dash(t.Terminal.Firms),
                })
                .ToList();
        }

        public string Status(object row) => "In your list";   // no state machine

        /// <remarks>
        /// The actions are labelled the same on every row.
        /// </remarks>
        public string ActionLabel(object row, MainViewAction action) => action.Label;

        public string? Refusal(object row, MainViewAction action)
        {
            var place = (Place)row;
            // Delete is always refused with the D5 rule, whatever the row.
            if (action.Name == "delete") return DeleteRule;

            if (action.Name != EntityCommand) return null;
            // With any terminal present the action is refused with a pointer to the Terminals
            // page.
            if (Terminal(place.Locode).Count > 0) return "Add a terminal from Terminals › New terminal.";

            // No terminal: the contract's own refusal rule, or the plain sentence.
            return action.Refusals.FirstOrDefault()?.Rule
                   ?? "No terminal here yet. A port with no terminal cannot receive a container.";
        }

        /// <summary>
        /// Whitespace-only counts as empty and draws a dash, but non-empty text is returned
        /// untrimmed; a null value throws.
        /// </summary>
        private static string Dash(string value) => value.Trim().Length == 0 ? "—" : value;
    }
}
