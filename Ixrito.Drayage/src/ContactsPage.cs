using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The contacts list - one row per (contact, organisation) pairing.
///
/// The same <see cref="MainView"/> the other List pages use, drawn from a contract of its own:
/// <c>compose/drayage/contacts.view.json</c>, the pairing view Accounting asks the drayage tenant's
/// contacts in. Nominations are drawn in the detail pane.
///
/// Nothing here is authored. A person belongs to no organisation, so a pairing is always someone
/// at something; <see cref="CollapseWidth"/> lowers onto the frame's grid and tabs, so narrow
/// windows still read per the design system.
///
/// Accounting is not composed in this host. Its composition is Accounting's own app, built in
/// Avalonia, and is not a seam the Drayage host consumes - the same reason
/// <see cref="PartyPage"/>'s Nominations pane is left at Accounting.
/// </summary>
public sealed class ContactsPage : Grid, ICollapseAware
{
    /// <summary>
    /// Affordance that opens an organisation in Accounting. Platform chrome; declared by
    /// <c>compose/drayage/contacts.view.json</c> and named by <see cref="ContactRecords.Refusal"/>.
    /// </summary>
    public const string OpenInAccountingCommand = "action-1";

    private readonly PartyViewService _service;

    /// <summary>The host's dispatcher; set by <c>Drayage.Host</c> (see
    /// <see cref="FrameSwitch"/>). Null until then.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>
    /// Why the view is empty. Accounting is not composed in this host ("Accounting is its own
    /// Avalonia app, and the Drayage host does not consume it — same as PartyPage's Nominations
    /// pane"), so a contact's organisation, role and primary flag are not something this page can
    /// read, and a refusal draws as an open notice rather than as an empty grid.
    /// </summary>
    public const string NotComposed =
        "Accounting is not composed in this host, so there are no contacts to read.";

    public ContactsPage(PartyViewService service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("contacts.view.json"), new ContactRecords());

        // A changed selection redraws the notice strip, so the warning stays visible whichever row
        // the detail pane shows.
        View.List.SelectionChanged += _ => ShowNotice();

        // The pane's Edit overflow routes through the seam; chaining View.Frame.EditRequested
        // here would double-fire. The pane's New is the list's Create (see RequestCreate).
        View.Frame.ActionInvoked += name =>
        {
            // Only the "edit" action is answered here; other action names fall through untouched.
            if (name == "edit") PressEdit();
        };
        View.Frame.PrimaryInvoked += RequestCreate;

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0);

        // Drawing an empty set at construction gives the grid its empty message and clears the
        // notice strip before any query runs.
        Show([]);
    }

    /// <summary>The generic list page (see <see cref="MainView"/> for every part's name).</summary>
    public MainView View { get; }

    /// <summary>The record detail frame (columns 2-4).</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The data grid (column 0).</summary>
    public DataGrid Grid => View.List;

    /// <summary>The selected contact's row, or <c>null</c>.</summary>
    public ContactRow? Selected => View.Selected as ContactRow;

    /// <summary>CRB 2.01.301: the list's Create. A person belongs to no organisation, so the
    /// detail pane cannot take Create; Accounting's contact screen takes it, and it can see one.</summary>
    public event Action? CreateRequested;

    /// <summary>Raise <see cref="CreateRequested"/> for the host to answer.</summary>
    public void RequestCreate() => CreateRequested?.Invoke();

    /// <summary>The EDIT overflow's route into the seam's edit route — the form edits one
    /// pairing. A refusal names itself on the form's notice strip.</summary>
    public void PressEdit()
    {
        var row = Selected;
        // Only the contact id leaves the page, so when a contact holds several pairings the host,
        // not this page, picks which one opens.
        if (row is not null) EditRequested?.Invoke(row.Contact.Id);
    }

    /// <summary>
    /// The EDIT pairing route - the seam names the contact it reached the page for and the
    /// pairing opens in Accounting's contact form. A pairing names its contact, so the host
    /// resolves which pairing was wanted by contact id.
    /// </summary>
    public event Action<string>? EditRequested;

    /// <summary>
    /// Show <paramref name="contactId"/>'s pairing without recounting the rows - the seam's
    /// OnNavigatedTo lands here. A contact may hold several pairings; the first the query returned
    /// is the one shown.
    /// </summary>
    public void Focus(string contactId)
    {
        // Matches on contact id only, so of several pairings for one contact the first in grid
        // order is selected; an unknown id leaves the selection as it was.
        var row = Grid.Items.Cast<ContactRow>().FirstOrDefault(r => r.Contact.Id == contactId);
        if (row is not null) Grid.SelectedItem = row;
    }

    /// <summary>The contract's not-yet-drawn vocabulary (a test asserts it is empty).</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>
    /// Requery Accounting's person-organisation pairings and draw them. In this host Accounting
    /// is not composed, so a refusal is an empty pairing set, not a missing page.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // An empty list stays when the service is absent or refuses, so Show always gets a
        // non-null set and never a stale one.
        IReadOnlyList<ContactRow> rows = [];
        // The notice is decided before the switch to the UI dispatcher, so it and the rows are
        // assigned together on that thread.
        var notice = _service is null ? NotComposed : null;
        if (_service is not null)
        {
            // ConfigureAwait(false) leaves the rest of this method on a pool thread; nothing may
            // touch the grid until the switch below.
            try { rows = await _service.ContactsAsync(ct).ConfigureAwait(false); }
            catch (AccountingNotComposedException) { notice = NotComposed; }
        }

        // Notice must be set before Show, because Show reads it for the grid's empty message and
        // for the notice strip.
        await FrameSwitch.SwitchTo(Ui);
        Notice = notice;
        Show(rows);
    }

    /// <summary>
    /// The notice the page's last query returned, on the page until it is redrawn.
    /// </summary>
    public string? Notice { get; private set; }

    public void Show(IReadOnlyList<ContactRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // With a notice present the empty grid reads the refusal text instead of the plain "no
        // contact yet" message.
        Grid.EmptyMessage = Notice ?? "No contact in Accounting yet.";
        View.Show(rows.Cast<object>().ToArray());
        ShowNotice();
    }

    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    private void ShowNotice()
    {
        // A null notice clears the strip, so a later successful query removes an earlier warning.
        if (Notice is not null)
            Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);
        else
            Frame.ShowNotice(null, null);
    }

    /// <summary>One cell of <paramref name="row"/> - a test reads it directly; the page draws the
    /// same contract through the generic list page.</summary>
    public static string Cell(ContactRow row, string key) =>
        ContactRecords.CellOf(row, key);

    /// <summary>
    /// The contract's vocabulary for a row of detail: the word each key may draw, the count a
    /// derived token stands for, and the rows a section draws. Accounting is outside the tenant's
    /// compose, so <see cref="DrayageContracts.View"/> draws the contract and this supplies the
    /// part a contract cannot: naming it.
    /// </summary>
    private sealed class ContactRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string? Refusal(object row, Ixrito.Markup.MainViewAction action) =>
            action.Name switch
            {
                // contacts.view.json's delete rule: an organisation has no generic removal, so a
                // contact is removed from its organisation, never deleted.
                "delete" => action.Rule,
                // The contact has no organisation, so - like every other Accounting word here -
                // the jump is Accounting's, not the drayage host's. Its service is not composed
                // in this host, and PartyPage's Nominations pane has no navigation seam to show.
                OpenInAccountingCommand => "Opening Accounting from here needs a navigation seam that does not exist yet.",
                _ => null,
            };
        public string Cell(object row, string key) => CellOf((ContactRow)row, key);

        private static readonly System.Globalization.CultureInfo Invariant =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Blank or whitespace-only values draw as a dash so empty cells read alike.
        /// </summary>
        private static string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

        /// <summary>
        /// Contacts and Persons read the same name the parties and agents lists do (the
        /// drayage-lists surface). The list has one row per pairing, so the count of people behind
        /// it reads separately from Imports' `People`.
        /// </summary>
        public static string CellOf(ContactRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            return key switch
            {
                "name" => r.Contact.Name,
                "title" => Dash(r.At.Role),
                "org" => r.Organization?.Name ?? Dash(r.At.OrganizationName),
                "phone" => Dash(r.Contact.Phone),
                "email" => Dash(r.Contact.Email),
                "primaryCell" => r.At.IsPrimary ? "primary" : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in contacts.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            var r = (ContactRow)row;
            // A null or whitespace search matches every row.
            var q = search?.Trim() ?? "";
            return q.Length == 0
                || r.Contact.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Contact.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                || CellOf(r, "org").Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "organizations" => rows.Cast<ContactRow>().Select(r => r.At.OrganizationId).Distinct(StringComparer.Ordinal).Count().ToString("N0", Invariant),
            "primary" => rows.Cast<ContactRow>().Count(r => r.At.IsPrimary).ToString("N0", Invariant),
            _ => "—",
        };

        public string Pair(object row, MainViewPair pair)
        {
            var r = (ContactRow)row;
            // A pair with a key draws that cell; otherwise the label picks the value and any other
            // label draws its literal.
            return pair.Key is not null ? CellOf(r, pair.Key!) : pair.Label switch
            {
                "Primary" => r.At.IsPrimary ? "Yes" : "No",
                "Roles" => r.Organization is { Roles.Count: > 0 } org
                    ? string.Join(" · ", org.Roles)
                    : "—",
                _ => pair.Literal!,
            };
        }

        /// <summary>Where the contact is - all the contract has (there is no comments one).</summary>
        public string Summary(object row)
        {
            var r = (ContactRow)row;
            // An empty role switches the wording to "Acts for", so the sentence never opens with "
            // at".
            var act = r.At.Role.Length > 0 ? $"{r.At.Role} at {CellOf(r, "org")}." : $"Acts for {CellOf(r, "org")}.";
            return r.At.IsPrimary ? act + " The primary contact there." : act;
        }

        /// <summary>A person has no status on the party contract; the contact's archived flag reads.</summary>
        public string Status(object row) => ((ContactRow)row).Contact.IsArchived ? "Archived" : "Active";

        /// <inheritdoc />
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            // Only the "Drayage" section has rows; every other section draws empty.
            if (section.Label != "Drayage") return [];
            var rows = new List<IReadOnlyList<string>>();
            // Each nomination is a row of record, role and an empty third column.
            rows.AddRange(((ContactRow)row).Nominations.Select(IReadOnlyList<string> (n) => [n.Record, n.Role, ""]));
            return rows;
        }
    }
}
