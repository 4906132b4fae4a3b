using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The Drayage Organizations view — every organization in Accounting that holds at least
/// one Drayage class.
/// <para>
/// Drawn from <c>organizations.view.json</c> through the shared <see cref="MainView"/>:
/// the cells, the summary, the sections and the actions are read through
/// <see cref="OrganizationRecords"/>. A host that does not compose Accounting is shown
/// an honest notice rather than an error.
/// </para>
/// </summary>
public sealed class OrganizationsPage : Grid, ICollapseAware
{
    /// <summary>
    /// The detail action's command token, "Open in Accounting".
    /// </summary>
    public const string OpenInAccountingCommand = "action-1";

    /// <summary>
    /// Why the list is empty when Accounting is not composed.
    /// </summary>
    public const string NotComposed =
        "Accounting is not composed in this host, so there are no organizations to read.";

    private readonly PartyViewService? _service;

    /// <summary>The shared group section that draws the excused group-section promises.</summary>
    public const string GroupSectionItem = "AB#3380";

    /// <summary>The class filter that draws the excused filter promises.</summary>
    public const string ClassFilterItem = "AB#3382";

    public FrameDispatcher Ui { get; set; }

    /// <summary>
    /// Below this container width the view collapses.
    /// </summary>
    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    public OrganizationsPage(PartyViewService? service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("organizations.view.json"),
                           new OrganizationRecords(), null);
        View.Frame.ActionInvoked += name =>
        {
            // Edit needs a selected row. With nothing selected the action is ignored, not raised
            // with a null row.
            if (name == "edit" && Selected is { } row) RequestEdit(row);
        };
        View.Frame.PrimaryInvoked += RequestCreate;
        // Reapplies the notice on every selection change, so a warning that applies to the whole
        // page stays in the frame's notice row.
        View.List.SelectionChanged += _ => ShowNotice();
        RowSpacing = 0; ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0);
        // Draws the empty state once at construction. Notice is still null here, so the grid shows
        // the default empty message until a requery runs.
        Show([]);
    }

    /// <summary>
    /// The contract-authored view: the frame, the grid, the drawer and the menu.
    /// </summary>
    public MainView View { get; }

    /// <summary>
    /// The shared frame.
    /// </summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The view's list grid.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The selected organization, or <c>null</c>.</summary>
    public OrganizationRow? Selected => View.Selected as OrganizationRow;

    /// <summary>
    /// The contract promises (<see cref="DrayageContracts.ViewNotDrawn"/>) this surface does
    /// NOT draw — friendly names, so an excused promise reads as a decision, not a miss:
    /// the subsection is the shared group section, the filter the
    /// class filter.
    /// </summary>
    public IReadOnlyList<string> NotDrawn =>
        DrayageContracts.ViewNotDrawn(View.Contract)
            .Select(r => r.Contains("is a group section", StringComparison.Ordinal)
                ? $"{r} — drawn by {GroupSectionItem}"
                : r.StartsWith("filter.", StringComparison.Ordinal)
                    ? $"{r} — drawn by {ClassFilterItem}" : r)
            .Append("The Drayage sub-sections' own acts (Shipping line, Driver — \"each keeps its own act that opens that class's Drayage editor\", R2): the contract names them but declares no act on a sub-section, so nothing draws one; a line is edited from Shipping lines and a driver from Drivers meanwhile (AB#3552)")
            .ToList();

    /// <summary>Requeries (best-effort). Run on the UI thread.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Starts empty so a missing service or a failed lookup still ends in Show with a list. The
        // notice, not the list, tells the two cases apart.
        IReadOnlyList<OrganizationRow> rows = [];
        var notice = _service is null ? NotComposed : null;
        if (_service is not null)
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread. The SwitchTo
            // below must stay before any view access.
            try { rows = await _service.OrganizationsAsync(ct).ConfigureAwait(false); }
            catch (AccountingNotComposedException) { notice = NotComposed; }
        }
        // Back on the UI thread before touching the view.
        await FrameSwitch.SwitchTo(Ui);
        // Notice is set before Show because Show reads it for the grid's empty message and for the
        // notice row.
        Notice = notice;
        Show(rows);
    }

    /// <summary>Show <paramref name="rows"/> — pure, deterministic.</summary>
    public void Show(IReadOnlyList<OrganizationRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // A non-null Notice replaces the default empty message, so an empty list from a missing
        // Accounting reads as a reason, not as "no data".
        View.List.EmptyMessage = Notice ?? "No organization in Accounting yet.";
        // Copies the rows into an array, so later changes to the caller's list do not reach the
        // view.
        View.Show(rows.ToArray());
        ShowNotice();
    }

    /// <summary>New organization. Routed by the composition.</summary>
    public void RequestCreate() => CreateRequested?.Invoke();

    public event Action? CreateRequested;

    /// <summary>Edit the row. Routed by the composition.</summary>
    public void RequestEdit(OrganizationRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        EditRequested?.Invoke(row.Organization.Id);
    }

    public event Action<string>? EditRequested;

    /// <summary>Select the row for this organization if present.</summary>
    public void Focus(string organizationId)
    {
        // Assumes every grid item is an OrganizationRow; any other item type throws here. The
        // first match wins if ids repeat, and an unknown id leaves the selection unchanged.
        var match = Grid.Items.Cast<OrganizationRow>()
            .FirstOrDefault(r => r.Organization.Id == organizationId);
        if (match is not null) Grid.SelectedItem = match;
    }

    /// <summary>The Accounting lookup's outcome, shown as a warning in the shared
    /// <see cref="MainViewFrame"/>'s notice row; <c>null</c> clears the row.</summary>
    public string? Notice { get; private set; }

    public override void Layout()
    {
        // The view is arranged to the page's bounds before the base layout runs.
        View.Arrange(Bounds);
        base.Layout();
    }

    private void ShowNotice()
    {
        // Any non-null notice is shown under the fixed title "Accounting not composed" as a
        // warning. A null notice clears the row.
        if (Notice is not null)
            Frame.ShowNotice("Accounting not composed", Notice,
                InfoBarSeverity.Warning);
        else Frame.ShowNotice(null, null);
    }

    /// <summary>
    /// Formats one of the contract's cells — every rule lives in
    /// <c>organizations.view.json</c>.
    /// </summary>
    public static string Cell(OrganizationRow row, string key) =>
        OrganizationRecords.CellOf(row, key);

    private sealed class OrganizationRecords : IMainViewRecords
    {
        private static readonly System.Globalization.CultureInfo Invariant =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Bulk permission is left to BulkDelete's rule, not decided by this view.
        /// </summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string Cell(object row, string key) => CellOf((OrganizationRow)row, key);

        /// <summary>
        /// Null, empty or whitespace-only values all show as "—", so a blank cell never looks like
        /// missing layout.
        /// </summary>
        private static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

        private static string Roles(OrganizationSummary o) =>
            o.Roles.Count == 0 ? "—" : string.Join(" · ", o.Roles);

        /// <summary>One cell — every rule is in <c>organizations.view.json</c>.</summary>
        public static string CellOf(OrganizationRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var o = r.Organization;
            return key switch
            {
                "name" => o.Name,
                "scac" => Dash(r.Line?.Scac),
                "classesCell" => r.Classes.Count == 0 ? "" : string.Join(" · ", r.Classes),
                "countryCell" => Dash(o.Address.Country),
                "contactCell" => r.People.Count.ToString(Invariant),
                "roleCell" => Roles(o),
                "cityCell" => Dash(o.Address.City),
                "phone" => Dash(o.Phone),
                "trade" => Dash(o.TradingName),
                "tax" => Dash(o.TaxId),
                "status" => o.Status.ToString(),
                _ => throw new ArgumentOutOfRangeException(nameof(key),
                    key, "Not a key in organizations.view.json."),
            };
        }

        /// <summary>
        /// Case-insensitive containment over the name, the trading name and the city
        /// (OrdinalIgnoreCase).
        /// </summary>
        public bool Matches(object row, string? search)
        {
            var r = (OrganizationRow)row;
            // Trims the search text first. A null or all-space search matches every row.
            var needle = search?.Trim() ?? "";
            return needle.Length == 0
                || r.Organization.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || (r.Organization.TradingName?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
                || r.Organization.Address.City.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Derived header tokens — by name only. An unknown one falls back to "—"
        /// rather than throwing: a wrong-but-visible header beats a UI that dies on a new token.</summary>
        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "contacts" => rows.Cast<OrganizationRow>().Sum(r => r.People.Count).ToString("N0", Invariant),
            "withClass" => rows.Cast<OrganizationRow>().Count(r => r.Classes.Count > 0).ToString("N0", Invariant),
            _ => "—",
        };

        public string Pair(object row, MainViewPair pair)
        {
            var r = (OrganizationRow)row;
            // A pair that names a key goes through the same cell rules as the grid, so the detail
            // section and the column can't disagree. Only label-based pairs fall through to the
            // switch.
            if (pair.Key is { } key) return CellOf(r, key);
            return pair.Label switch
            {
                "Roles" => Roles(r.Organization),
                "Contacts" => r.People.Count.ToString(Invariant),
                "Terminals it calls at" => r.LineTerminals.ToString(Invariant),
                _ => pair.Literal,
            };
        }

        /// <summary>The contract's <c>summary.rows</c>, in contract order.</summary>
        public string Summary(object row)
        {
            var r = (OrganizationRow)row;
            // Pluralises on the count. One class reads "Holds 1 Drayage class: X."; none reads as
            // a base Organization.
            var head = r.Classes.Count == 0
                ? "A base Organization — no Drayage class."
                : $"Holds {r.Classes.Count} Drayage {(r.Classes.Count == 1 ? "class" : "classes")}: {string.Join(" · ", r.Classes)}.";
            // The role sentence always follows, even with zero roles. That case reads "Holds 0
            // Accounting roles: —.".
            return $"{head} Holds {r.Organization.Roles.Count} Accounting "
                 + $"{(r.Organization.Roles.Count == 1 ? "role" : "roles")}: {Roles(r.Organization)}.";
        }

        public string Status(object row) => ((OrganizationRow)row).Organization.Status.ToString();

        /// <summary>The contract's section <c>rows</c>: <c>[meaning, source, ""]</c> for the
        /// organization's roles, <c>[name, primary, phone]</c> for its people.</summary>
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            var r = (OrganizationRow)row;
            return section.Label switch
            {
                "Roles" => [.. r.Organization.Roles.Select(role =>
                    (IReadOnlyList<string>)([RoleMeaning(role), "Accounting", ""]))],
                "Contacts" => [.. r.People.Select(p =>
                {
                    // Accounting's own attribution names the role this person plays AT this
                    // organization.
                    var a = p.ActsFor.FirstOrDefault(a => a.OrganizationId == r.Organization.Id);
                    // An empty role string is treated like no role, so no trailing " · " is left
                    // after the name.
                    var named = a?.Role is { Length: > 0 } role ? $"{p.Contact.Name} · {role}" : p.Contact.Name;
                    return (IReadOnlyList<string>)([named,
                        a?.IsPrimary == true ? "primary" : "—", Dash(p.Contact.Phone)]);
                })],
                _ => [],
            };
        }

        /// <summary>A friendly gloss for a normalised Accounting role — the data's own token
        /// ("customer") means little to the person reading the grid.</summary>
        private static string RoleMeaning(OrganizationRole role) => role switch
        {
            OrganizationRole.Customer => "Customer — quotes and bookings are raised for it",
            OrganizationRole.Vendor => "Vendor — it is paid through Accounting",
            _ => role.ToString(),
        };

        /// <summary>The address section's lines: blank parts are dropped (no dangling
        /// punctuation), and a line that resolves to nothing is omitted — an organization with
        /// no address draws no address lines at all.</summary>
        public IReadOnlyList<string> SectionLines(object row, MainViewSection section)
        {
            if (section.Label != "Registered address") return [];
            var a = ((OrganizationRow)row).Organization.Address;
            // Blank city or state is dropped before the join, so no stray comma is left. City
            // "Austin" and state "" give "Austin"; both blank give "". Only the Length test is
            // used here, so a whitespace-only part is kept until the Trim test on the next line
            // drops the line.
            var cityState = string.Join(", ", new[] { a.City, a.State }.Where(s => s.Length > 0));
            var townLine = string.Join(" ", new[] { cityState, a.PostalCode }.Where(s => s.Length > 0));
            // A line that trims to nothing is omitted, so an organization with no address gives an
            // empty list and the section draws no lines.
            return [.. new[] { a.Line1, a.Line2, townLine, a.Country }.Where(s => s.Trim().Length > 0)];
        }

        /// <summary>
        /// Edit is always allowed; "Open in Accounting" is refused with the contract's own
        /// wording; Delete is refused by the action's own rule.
        /// </summary>
        public string? Refusal(object row, MainViewAction action)
        {
            // The cast only checks the row type. A row of another type throws even though the
            // value is unused.
            _ = (OrganizationRow)row;
            if (action.Name == "edit") return null;
            if (action.Name == OpenInAccountingCommand)
                return "Opening Accounting from here needs a navigation seam that does not exist yet.";
            // Delete is refused with the contract's own rule text. A null rule means no refusal.
            if (action.Name == "delete") return action.Rule;
            // Any action not named above is allowed.
            return null;
        }
    }
}
