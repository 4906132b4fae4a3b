using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Markup;

namespace Ixrito.Accounting.Parties;

/// <summary>
/// Contact editor, loader-driven with no code-behind: the frame, the
/// three field tabs, the LINKS tab's grid columns, and its read-only cells all come from
/// contacts.form.json.
/// </summary>
/// <remarks>
/// The loader draws link tabs READ-ONLY today, so the link's Role and Primary cells (and
/// the added and removed highlight) land with the backlog's editable-link-cell item: Primary
/// is the person's column drawn on the link, and editing it per link is the question that
/// item is parked on. The Link control is the loader's to draw, because its picker lives in
/// the same app. Until then this page FORWARDS the link request to the host rather than
/// drawing a button no host could fill.
/// </remarks>
public sealed class ContactEditorPage : Grid
{
    /// <summary>The tab whose contract declares the link collection; the caption a host finds it by.</summary>
    public const string OrganizationsTab = "Organizations";

    /// <summary>The message forwarded while the loader cannot host the control the act needs.</summary>
    public const string LinkNotice =
        "Linking an organization from here arrives with AB#3390. Link people from the organization's editor meanwhile.";

    private readonly ContactService _service;
    private readonly IAccountingHostServices _host;
    private IReadOnlyList<ContactLink> _links = [];

    public ContactEditorPage(ContactService service, IAccountingHostServices host,
        Contact? contact, string? openOn = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Editing = contact;

        Form = RecordForm.Build(AccountingContracts.Form("contacts.form.json"), create: contact is null);
        Form.Frame.RecordNoun = "contact";
        Form.Frame.ShowHeader(contact?.Name ?? "New contact", Form.Contract.Subline,
            contact is null ? "New" : "Active");

        // First non-actable read (Nested's Lines rule): the organization leads the row.
        Organizations.Derive = (row, _, column) => column.Key == "organizationName"
            ? row.GetValueOrDefault("organizationName")
            : null;
        // Any change in the organizations grid re-evaluates whether Save is enabled.
        Organizations.Changed += () => Form.RefreshSave();
        // Only the "link" act is answered; every other act is ignored. The notice is both kept in
        // LinkRefusal and sent to the host, so the two read the same words.
        Organizations.ActRequested += (act, _) =>
        {
            if (act != "link")
            {
                return;
            }
            LinkRefusal = LinkNotice;
            _host.Notify(LinkNotice, AccountingNoticeSeverity.Info);
        };

        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        if (openOn is not null)
        {
            var tabs = Form.Frame.Tabs;
            // An unknown tab caption falls back to the first tab rather than failing.
            var index = Form.Frame.TabLabels.ToList().IndexOf(openOn);
            tabs.SelectedIndex = index >= 0 ? index : 0;
        }

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }
    public Contact? Editing { get; }
    public string? Refusal { get; private set; }

    /// <summary>
    /// The refusal while the page has no picker-bearing host to link through: the
    /// tests read the forward here, and the host catches up to the same words by notice.
    /// </summary>
    public string? LinkRefusal { get; private set; }

    public FrameDispatcher? Ui { get; set; }
    public event Action<bool>? Closed;
    public event Action<Task>? Working;

    public TextBox PersonName => Text("name");
    public TextBox JobTitle => Text("title");
    public TextBox Email => Text("email");
    public TextBox Phone => Text("phone");
    public TextBox Mobile => Text("mobile");
    public CollectionTab Organizations =>
        Form.Collection(OrganizationsTab) ?? throw new InvalidOperationException(
            "contacts.form.json has no 'Organizations' tab.");

    /// <summary>Open the work off the UI thread, then switch once to fill the page.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A new contact has nothing to load, so the service is skipped and the grid shows no
        // organizations.
        var links = Editing is null
            ? (IReadOnlyList<ContactLink>)Array.Empty<ContactLink>()
            : (await _service.OpenAsync(Editing.Id, ct).ConfigureAwait(false)).Links;
        // The service call resumes off the UI context; every control below is touched only after
        // switching back.
        await FrameSwitch.SwitchTo(Ui);

        // The loaded links are kept so a save can map grid rows back to the full link records by
        // organization id.
        _links = links;
        // Filling fields inside LoadRecord lets the frame treat these writes as the loaded state
        // rather than as edits.
        Form.Frame.LoadRecord(() =>
        {
            PersonName.Text = Editing?.Name ?? "";
            JobTitle.Text = Editing?.Title ?? "";
            Email.Text = Editing?.Email ?? "";
            Phone.Text = Editing?.Phone ?? "";
            Mobile.Text = Editing?.Mobile ?? "";
            Organizations.Show(links.Select(l => Row(l)));
        });
    }

    /// <summary>Build on saving and send it; the row came out of Values, so the act is its own.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Grid rows are matched to loaded links by organizationId; a row with no loaded match is
        // dropped, so only links that existed at load can be saved. With duplicate ids the first
        // loaded link wins.
        var links = Organizations.Values.Select(r => _links.FirstOrDefault(
            l => l.OrganizationId == r.GetValueOrDefault("organizationId"))).OfType<ContactLink>().ToList();
        // A new contact starts from an empty record and has every editable field overwritten by
        // the form's text.
        var contact = (Editing ?? new Contact("", "", "", "")) with
        {
            Name = PersonName.Text, Title = JobTitle.Text, Email = Email.Text, Phone = Phone.Text,
            Mobile = Mobile.Text
        };
        var outcome = await _service.SaveAsync(contact, links, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // On refusal the page stays open with the message shown; Refusal is cleared only by a
        // later successful save.
        if (outcome.Refusal is { } refusal)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal, canSave: true);
            return;
        }
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public override void Layout()
    {
        // The frame is given the current width before the base grid lays out its single cell, so
        // the form reflows at the new size.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    /// <summary>
    /// Ordinal keys must match the column keys the contract uses exactly; the primary flag is
    /// written as "true" or "false" text.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Row(ContactLink l) =>
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["organizationId"] = l.OrganizationId,
            ["organizationName"] = l.OrganizationName,
            ["role"] = l.Role,
            ["isPrimary"] = l.IsPrimary ? "true" : "false"
        };

    private TextBox Text(string key) =>
        Form.Field<TextBox>(key) ?? throw new InvalidOperationException(
            $"contacts.form.json has no text field '{key}'.");

    /// <summary>What the contract declares that this loader does not draw, named so the read-only test pins the GAP.</summary>
    public static IReadOnlyList<string> NotDrawn { get; } =
    ["Link organization: the collection tab's picker is the loader's to draw (AB#3390)",
     "role and primary editing: the loader draws a link tab's cells read-only; both are set when a link is made (AB#3390)"];
}
