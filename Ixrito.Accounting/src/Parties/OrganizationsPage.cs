/*
 * Lists organizations in a data grid, with customer and vendor balances in columns and a detail
 * blade showing each enabled role's status, terms and balance. Filter changes raise FilterChanged
 * for the caller, which runs RequeryAsync; that fetches the roster off the UI thread, switches
 * back through Ui, and calls Show. Show swaps the grid items, keeps the selection by name, and
 * rebuilds the footer, header and blade. Grid selection rebinds the blade and re-raises
 * SelectionChanged. Person links added through AddPersonRow share the _people list with
 * BindDetail, which clears it on every rebind. A finished archive requeries the page by itself.
 */
namespace Ixrito.Accounting.Parties;

using System.Linq;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

/// <summary>
/// Organizations — one record, many roles (customers and vendors unified). Customer and vendor
/// money sit side by side in the list and the blade; an organization is archived only when
/// the rule it carries from <see cref="OrganizationService"/> allows it.
/// </summary>
public sealed class OrganizationsPage : Grid, ICollapseAware
{
    /// <summary>
    /// These must match the BladeAction names in BindDetail, since the ActionInvoked switch
    /// compares against them.
    /// </summary>
    public const string EditCommand = "edit", ArchiveCommand = "archive", MergeCommand = "merge";

    /// <summary>Scroll width the list frame squeezes to when this page's space drops below it.</summary>
    public float CollapseWidth { get; set; }

    private readonly OrganizationService _service;
    private readonly IAccountingHostServices _host;
    private readonly MainViewFrame _frame;
    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SkiaSharp.SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };
    /// <summary>
    /// Cleared on every BindDetail, so rows added through AddPersonRow last only until the next
    /// selection change or Show.
    /// </summary>
    private readonly List<(string Label, string ContactId)> _people = [];
    private string? _headerCount;

    /// <summary>Dispatcher back to the UI thread.</summary>
    public FrameDispatcher Ui { get; set; } = null!;

    /// <summary>A person link in the blade was chosen — the host navigates to it.</summary>
    public event Action<AccountingDestination>? NavigationRequested;
    /// <summary>An editor is wanted: the organization, and whether it is a new one.</summary>
    public event Action<Organization, bool>? EditorRequested;
    /// <summary>Guarded background archive started from the blade.</summary>
    public event Action<Task>? Working;

    /// <summary>The filter strip above the list — segments and search.</summary>
    public FilterStrip Strip => _filterStrip;
    /// <summary>
    /// Clamp maps an out-of-range index into 0..2; the segment order All, Active, Inactive must
    /// line up with PartyShown's values because the index is cast.
    /// </summary>
    public PartyShown Shown => (PartyShown)System.Math.Clamp(_filterStrip.Segments.SelectedIndex, 0, 2);
    public event Action? FilterChanged, SelectionChanged;

    public OrganizationsPage(OrganizationService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;

        _filterStrip.Segments.Items.AddRange(["All", "Active", "Inactive"]);
        _filterStrip.Segments.SelectedIndex = 0;
        _filterStrip.Segments.SelectionChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.Placeholder = "Search organizations…";
        // Only an explicit search request raises FilterChanged here, not each keystroke.
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        // Every selector casts the item to Organization, so the grid must hold only Organizations.
        // In the Roles column, "—" appears only when there are no roles at all; if every role is
        // disabled, the cell is empty. Terms come from the first role, whether or not it is
        // enabled.
        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "name", Header = "Name", ValueSelector = o => ((Organization)o).Name },
            new DataGridColumn
            {
                Id = "roles", Header = "Roles", Width = GridLength.Pixels(150),
                ValueSelector = o => ((Organization)o).Roles.Count == 0
                    ? "—"
                    : string.Join(" · ", ((Organization)o).Roles.Where(r => r.IsEnabled).Select(r => r.Kind)),
            },
            new DataGridColumn { Id = "customer", Header = "Customer", Width = GridLength.Pixels(110), ValueSelector = o => Money((Organization)o, PartyRoleKind.Customer) },
            new DataGridColumn { Id = "vendor", Header = "Vendor", Width = GridLength.Pixels(110), ValueSelector = o => Money((Organization)o, PartyRoleKind.Vendor) },
            new DataGridColumn { Id = "terms", Header = "Terms", Width = GridLength.Pixels(110), ValueSelector = o => ((Organization)o).Roles.FirstOrDefault()?.Terms ?? "—" },
            new DataGridColumn { Id = "status", Header = "Status", Width = GridLength.Pixels(90), ValueSelector = o => ((Organization)o).Status.ToString() },
        ]);
        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };

        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip).Wrapped();
        _foot.Grid = _grid;
        // A new organization starts with empty strings and Active status, and true marks it as new
        // for the editor.
        _frame.PrimaryInvoked += () => EditorRequested?.Invoke(new Organization("", "", PartyStatus.Active), true);
        // The link id is the contact id stored by AddPersonRow and is wrapped as an
        // Organizations-module destination.
        _frame.LinkInvoked += id => NavigationRequested?.Invoke(new(AccountingModuleId.Organizations, id));
        _frame.ActionInvoked += name =>
        {
            if (Selected is not { } org) return;
            switch (name)
            {
                case EditCommand: EditorRequested?.Invoke(org, false); break;
                // Archive runs only when no rule blocks it, matching the disabled button;
                // otherwise the click does nothing.
                case ArchiveCommand when ArchiveRule is null: Working?.Invoke(ArchiveAsync(org)); break;
                // Merge only posts an informational notice.
                case MergeCommand: _host.Notify("Merge posts a trail on both records — not drawn yet.", AccountingNoticeSeverity.Info); break;
            }
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);

        BindDetail();
    }

    /// <inheritdoc />
    public override void Layout()
    {
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        if (_frame.FitRows()) base.Layout();
    }

    public Ixrito.Markup.MainViewFrame Frame => _frame;
    public new DataGrid Grid => _grid;
    public string? ArchiveRule { get; private set; }

    /// <summary>
    /// Appends the link, hands the frame a copy of the whole list, and lays out again because the
    /// blade grew.
    /// </summary>
    public void AddPersonRow(string contactId, string label)
    {
        _people.Add((label, contactId));
        _frame.ShowLinks([.. _people]);
        Layout();
    }

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        var rows = await _service.RosterAsync(_filterStrip.Search.Text, Shown, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public Organization? Selected => _grid.SelectedItem as Organization;

    public IReadOnlyList<(string Label, string ContactId)> PeopleRows => _people;

    public void Show(IReadOnlyList<Organization> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        _headerCount = Plural(rows.Count);
        // The selection is restored by matching Name: the first organization with that name wins,
        // and no match clears the selection.
        var keep = Selected?.Name;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(o => o.Name == keep);

        _grid.EmptyMessage = ListEmptyState.Sentence("organizations", _filterStrip.Search.Text,
            Shown switch { PartyShown.Active => "No active organizations.", PartyShown.Inactive => "No inactive organizations.", _ => null },
            "No organizations yet. New organization adds one, as a customer, a vendor or both.");
        _grid.FilteredEmptyMessage = "No organization matches the column filters.";
        // Role counts ignore IsEnabled, e.g. 5 organizations with 3 customer roles and 2 vendor
        // roles gives 5, 3 and 2, and an organization holding both roles counts in each.
        _foot.Text = ListFoot.Join(
        [
            ListFoot.Count(rows.Count, "organization", "organizations"),
            ListFoot.Count(rows.Count(o => o.Roles.Any(r => r.Kind == PartyRoleKind.Customer)), "customer", "customers"),
            ListFoot.Count(rows.Count(o => o.Roles.Any(r => r.Kind == PartyRoleKind.Vendor)), "vendor", "vendors"),
        ]);

        _frame.ShowHeader("Organizations", _headerCount, "New organization");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        // Person links always belong to the previous selection, so they are dropped before any
        // branch.
        _people.Clear();

        if (Selected is not { } org)
        {
            BladeEmpty.Show(_frame, "Organizations", "organization", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null);
            _frame.ShowLinks([]);
            ArchiveRule = null;
            return;
        }

        // The rule that blocks archiving is stored here so the action handler and the Archive
        // button's Enabled state both read it.
        ArchiveRule = org.ArchiveRule;
        _frame.ShowBlade(org.Name, org.Status.ToString(),
            org.Roles.Count == 0 ? "no roles yet" : string.Join(" · ", org.Roles.Where(r => r.IsEnabled).Select(r => r.Kind.ToString())));

        var rows = new List<(string, string)>
        {
            ("Status", org.Status.ToString()),
        };
        // Each enabled role adds two rows, e.g. one enabled Customer role gives Status, Customer
        // and Customer balance.
        foreach (var role in org.Roles.Where(r => r.IsEnabled))
        {
            rows.Add(($"{role.Kind}", $"{role.Status} · {role.Terms}"));
            rows.Add(($"{role.Kind} balance", role.Balance.ToString("N2")));
        }
        // If roles exist but all are disabled, the section shows only Status.
        if (org.Roles.Count == 0) rows.Add(("Roles", "none yet"));

        _frame.ShowSections(rows.ToArray());
        _frame.ShowNotice(null);
        _frame.ShowLinks([]);
        _frame.ShowActions(
        [
            new BladeAction(EditCommand, "Edit", Glyph: IconGlyph.Tag),
            new BladeAction(ArchiveCommand, "Archive", Enabled: ArchiveRule is null, ArchiveRule, Glyph: IconGlyph.Folder),
            new BladeAction(MergeCommand, "Merge…", Glyph: IconGlyph.Link),
        ]);
    }

    /// <summary>
    /// A balance shows only when an enabled role of that kind exists; otherwise the cell shows "—".
    /// </summary>
    private static string Money(Organization o, PartyRoleKind kind) =>
        o.Roles.Any(r => r.Kind == kind && r.IsEnabled) ? o.BalanceFor(kind).ToString("N2") : "—";

    /// <summary>
    /// A null refusal means the organization was archived. The requery afterwards reloads the grid,
    /// and RequeryAsync handles the return to the UI thread.
    /// </summary>
    private async Task ArchiveAsync(Organization org)
    {
        var refusal = await _service.ArchiveAsync(org).ConfigureAwait(false);
        _host.Notify(refusal ?? $"{org.Name} archived.", refusal is null ? AccountingNoticeSeverity.Success : AccountingNoticeSeverity.Error);
        await RequeryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// N0 groups thousands, e.g. 1500 becomes "1,500 organizations"; 0 gives "0 organizations".
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 organization" : $"{rows:N0} organizations";
}
