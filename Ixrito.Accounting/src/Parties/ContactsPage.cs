/*
 * Shows a searchable, filterable list of contacts in a data grid, with a detail blade for the
 * selected contact whose actions become events or archive work. Filter and search edits only raise
 * FilterChanged; rows come in through RequeryAsync, which fetches the roster, returns to the Ui
 * dispatcher and hands the rows to Show. A grid selection change raises SelectionChanged and
 * passes BindDetailAsync out through Working; that task loads the detail and calls ShowDetail.
 * Async work started here is handed to Working subscribers rather than awaited.
 */
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Parties;

public sealed class ContactsPage : Grid, ICollapseAware
{
    /// <summary>
    /// ShowDetail builds its blade actions with these names, and the ActionInvoked handler compares
    /// against them, so both sides must use the same constants.
    /// </summary>
    public const string EditCommand = "edit";
    public const string LinkCommand = "link";
    public const string ArchiveCommand = "archive";

    /// <summary>
    /// Lazy, so the view contract loads on first use; only the empty blade reads it.
    /// </summary>
    private static readonly Lazy<MainViewContract> ViewContract = new(static () => AccountingContracts.View("contacts.view.json"));

    private readonly ContactService _service;
    private readonly IAccountingHostServices _host;

    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SKRect.Create(0f, 0f, 100f, 100f) };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0f, 0f, 0f, 34f) };
    private readonly MainViewFrame _frame;

    /// <summary>
    /// Null while no contact is shown in the blade; LinkRows reads it.
    /// </summary>
    private ContactDetail? _detail;
    /// <summary>
    /// Count text from the most recent Show, such as "3 people"; null before the first Show, and
    /// passed again to the empty blade by ShowDetail(null).
    /// </summary>
    private string? _headerCount;

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth { get; set; }

    public event Action<AccountingDestination>? NavigationRequested;
    public event Action? CreateRequested;
    public event Action<Contact>? LinkRequested;
    public event Action<Contact>? EditRequested;
    public event Action? FilterChanged;
    public event Action? SelectionChanged;
    public event Action<Task>? Working;

    public ContactsPage(ContactService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;

        // Shown casts the selected segment index to PartyShown, so these segments must follow that
        // enum's order.
        _filterStrip.Segments.Items.AddRange(["All", "Active", "Archived"]);
        _filterStrip.Segments.SelectedIndex = 0;
        _filterStrip.Segments.SelectionChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.Placeholder = "Search people…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "name", Header = "Name", ValueSelector = static o => ((Contact)o).Name },
            new DataGridColumn { Id = "email", Header = "Email", ValueSelector = static o => ((Contact)o).Email },
            new DataGridColumn { Id = "phone", Header = "Phone", Width = GridLength.Pixels(130f), ValueSelector = static o => ((Contact)o).Phone },
            new DataGridColumn { Id = "actsFor", Header = "Acts for", Width = GridLength.Pixels(90f), ValueSelector = static o => ((Contact)o).ActsForCount.ToString() },
        ]);
        // The detail load is not awaited here; its task goes to Working subscribers.
        _grid.SelectionChanged += _ =>
        {
            SelectionChanged?.Invoke();
            Working?.Invoke(BindDetailAsync());
        };

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip));
        _foot.Grid = _grid;

        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.LinkInvoked += id => NavigationRequested?.Invoke(new AccountingDestination(AccountingModuleId.Contacts, id));
        // Actions act on the grid's current selection, not on _detail; with nothing selected they
        // do nothing, and Archive is ignored for a contact already archived.
        _frame.ActionInvoked += name =>
        {
            var contact = Selected;
            if (contact is null)
            {
                return;
            }
            if (name == EditCommand)
            {
                EditRequested?.Invoke(contact);
            }
            else if (name == LinkCommand)
            {
                LinkRequested?.Invoke(contact);
            }
            else if (name == ArchiveCommand && !contact.IsArchived)
            {
                Working?.Invoke(ArchiveAsync(contact));
            }
        };

        RowSpacing = 0f;
        ColumnSpacing = 0f;
        Rows.Add(GridLength.Star(1f));
        Columns.Add(GridLength.Star(1f));
        Add(_frame.Root, 0, 0, 1, 1);
        // The page starts with the empty blade until a contact is selected.
        ShowDetail(null);
    }

    public override void Layout()
    {
        // A positive CollapseWidth replaces the page's own width; zero or less falls back to
        // Bounds.Width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0f ? CollapseWidth : Bounds.Width);
        base.Layout();
        // When FitRows reports a change, a second layout pass arranges the adjusted rows.
        if (_frame.FitRows())
        {
            base.Layout();
        }
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    /// <summary>
    /// An index outside the PartyShown range is clamped to the nearest end of that range.
    /// </summary>
    public PartyShown Shown =>
        (PartyShown)Math.Clamp(_filterStrip.Segments.SelectedIndex, (int)PartyShown.Everything, (int)PartyShown.ArchivedOnly);

    /// <summary>
    /// Empty while no detail is shown; otherwise one entry per link, labelled by Label.
    /// </summary>
    public IReadOnlyList<(string Label, string Id)> LinkRows =>
        _detail is null
            ? Array.Empty<(string, string)>()
            : [.. _detail.Links.Select(static l => (Label: Label(l), Id: l.OrganizationId))];

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the query resume off the UI thread; SwitchTo(Ui) comes back
        // to the dispatcher before Show touches controls.
        var rows = await _service.RosterAsync(_filterStrip.Search.Text, Shown, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public Contact? Selected => _grid.SelectedItem as Contact;

    /// <summary>
    /// Replaces every grid row and restores the selection by Id. If contact 7 was selected and a
    /// contact with Id 7 is among the new rows, that new row is selected; otherwise the selection
    /// is cleared. The Id is read before Clear, because clearing the items loses the old selection.
    /// </summary>
    public void Show(IReadOnlyList<Contact> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _headerCount = Plural(rows.Count);
        var keep = Selected?.Id;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(c => c.Id == keep);

        // With the All filter, the per-filter sentence is null.
        _grid.EmptyMessage = ListEmptyState.Sentence(
            "contacts",
            _filterStrip.Search.Text,
            Shown switch
            {
                PartyShown.Active => "No active contacts.",
                PartyShown.ArchivedOnly => "No archived contacts.",
                _ => null,
            },
            "No contacts yet. New contact adds a person; linking them to an organization makes them one of its contacts.");
        _grid.FilteredEmptyMessage = "No contact matches the column filters.";

        // The last part counts rows whose ActsForCount is zero.
        _foot.Text = ListFoot.Join(
            ListFoot.Count(rows.Count, "person", "people"),
            "nothing on this page is money",
            $"{rows.Count(static c => c.ActsForCount == 0)} act for no organization");
        _frame.ShowHeader("Contacts", _headerCount, "New contact");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        Layout();
    }

    /// <summary>
    /// A null detail resets the blade to its empty state: no sections, actions, notice or links.
    /// </summary>
    public void ShowDetail(ContactDetail? detail)
    {
        _detail = detail;
        if (detail is null)
        {
            BladeEmpty.Show(_frame, ViewContract.Value, _headerCount);
            _frame.ShowSections();
            _frame.ShowActions(Array.Empty<(string, string, bool)>());
            _frame.ShowNotice(null, null);
            _frame.ShowLinks([]);
            Layout();
            return;
        }

        var contact = detail.Contact;
        // The subtitle always joins email and phone with " · ", even when one of them is empty.
        _frame.ShowBlade(contact.Name, contact.IsArchived ? "Archived" : null, contact.Email + " · " + contact.Phone);
        _frame.ShowSections(
        [
            ("Email", contact.Email),
            ("Phone", contact.Phone),
            ("Acts for", detail.Links.Count.ToString()),
            ("Status", contact.IsArchived ? "Archived" : "Active"),
        ]);
        _frame.ShowLinks([.. detail.Links.Select(l => (Label: Label(l), l.OrganizationId))]);

        _frame.ShowNotice(
            contact.IsArchived ? "Archived" : null,
            contact.IsArchived ? "This person is archived. Their links stay as history." : null,
            InfoBarSeverity.Informational);
        // An archived contact keeps all three actions but disabled, each with its own reason text.
        _frame.ShowActions(
        [
            new BladeAction(EditCommand, "Edit", !contact.IsArchived, contact.IsArchived ? "An archived person is history; it is not edited." : null, IconGlyph.Edit),
            new BladeAction(LinkCommand, "Link to organization", !contact.IsArchived, contact.IsArchived ? "An archived person is history; it is not linked." : null, IconGlyph.Link),
            new BladeAction(ArchiveCommand, "Archive", !contact.IsArchived, contact.IsArchived ? "Already archived." : null, IconGlyph.Archive),
        ]);
        Layout();
    }

    /// <summary>
    /// For example, organization "North Depot" with role "Buyer" on a primary link gives "North
    /// Depot · Buyer · primary".
    /// </summary>
    private static string Label(ContactLink link) =>
        link.IsPrimary
            ? $"{link.OrganizationName} · {link.Role} · primary"
            : $"{link.OrganizationName} · {link.Role}";

    /// <summary>
    /// The selection is read once at the start, and whatever OpenAsync returns is shown after
    /// switching back to Ui.
    /// </summary>
    private async Task BindDetailAsync()
    {
        var contact = Selected;
        if (contact is null)
        {
            ShowDetail(null);
            return;
        }
        var detail = await _service.OpenAsync(contact.Id).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        ShowDetail(detail);
    }

    private async Task ArchiveAsync(Contact contact)
    {
        // Declining the confirmation returns before any change. A successful archive does not
        // requery the grid here.
        if (!await _host.ConfirmAsync("Archive this person?", contact.Name + "'s links stay as history.", "Archive").ConfigureAwait(false))
        {
            return;
        }
        await _service.ArchiveAsync(contact.Id).ConfigureAwait(false);
        _host.Notify(contact.Name + " archived — links kept.", AccountingNoticeSeverity.Success);
    }

    /// <summary>
    /// N0 adds digit grouping: 1200 rows gives "1,200 people" under a comma-grouping culture, and 0
    /// gives "0 people".
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 person" : $"{rows:N0} people";
}
