using System.Globalization;

using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

// The driver's edit page. The frame comes from the declared contract drivers.form.json.
// Every field is its declared widget at its declared position (RecordForm). This class
// wires what that contract leaves free: the lookups' choice lists (LoadAsync), the
// resolve-or-create-by-name pick, the prefill, and the save (DriverService.SaveAsync).
public sealed class DriverEditorPage : Grid {
    public const string NewOrganizationPick = "new-organization";
    public const string OnPayroll = "No — on payroll";
    public const string AVendor = "Yes — a vendor we hire";

    private readonly DriverService _service;
    private bool _filling;   // the page is programmatically writing its own fields

    public DriverEditorPage(DriverService service, DriverRow? editing, bool subcontract = false) {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = editing;
        Subcontract = subcontract;
        Form = RecordForm.Build(DrayageContracts.Form("drivers.form.json"),
                                editing is null);
        Form.Frame.RecordNoun = "driver";
        Form.Frame.ShowHeader(editing is null ? "New driver" : editing.RegisteredName,
                              Form.Contract.Subline,
                              editing is null ? "New" : editing.Organization?.Status.ToString() ?? "Not in Accounting");
        Form.AddRequested += (key, add) => { if (key == "organizationId") AskNewOrganization(add); };
        Organization.SelectionChanged += _ => {
            if (!_filling) Working?.Invoke(OrganizationChangedAsync());
        };
        Contact.SelectionChanged += _ => {
            if (!_filling) Working?.Invoke(ShowContactAsync());
        };
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public RecordForm Form { get; }
    public DriverRow? Editing { get; }
    public bool Subcontract { get; }

    // What this screen could not draw of the contract, and what it draws beside it.
    public IReadOnlyList<string> NotDrawn => [
        .. DrayageContracts.FormNotDrawn(Form.Contract), .. PageRows];

    // What DriverService.SaveAsync refused on the last save (null after a saved one).
    public string? Refusal { get; private set; }

    // The name of the (new) organization, kept beside its picked _id until SaveAsync
    // resolves-or-creates it — set by the resolve-or-create pick.
    public string? NewOrganizationName { get; private set; }

    // The resolve-or-create dialog while it is open — null otherwise.
    public Dialog? NewOrganizationDialog { get; private set; }

    public event Action<bool>? Closed;

    // The parent's UI dispatcher; the async handlers switch back onto it before
    // touching the fields.
    public FrameDispatcher Ui { get; set; } = null!;
    public event Action<Task>? Working;

    public LookupBox Organization => Form.Field<LookupBox>("organizationId");
    public LookupBox Contact => Form.Field<LookupBox>("contactId");
    public LookupBox Domicile => Form.Field<LookupBox>("domicile");
    public ComboBox Endorsements => Form.Field<ComboBox>("endorse");
    public ComboBox Subcontracted => Form.Field<ComboBox>("sub");
    public DatePicker InsuranceExpiry => Form.Field<DatePicker>("insuranceExpiry");
    public TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException($"drivers.form.json has no text field '{key}'.");
    public TextBlock? Phone => ReadOnlyField("Phone");
    public TextBlock? Mobile => ReadOnlyField("Mobile");
    public TextBlock? Email => ReadOnlyField("Email");
    public TextBlock? TaxId => ReadOnlyField("Tax ID");

    // The read-only fields are drawn as Label+value StackPanels inside the section
    // cards — found by their label.
    private TextBlock? ReadOnlyField(string label) {
        foreach (var tab in Form.Contract.Tabs)
        foreach (var (_, card) in Form.SectionFrames(tab.Label)) {
            // Depth-first walk over every element under each section card; the first StackPanel
            // whose first child is a Label with this exact text and whose second is a TextBlock
            // wins.
            var stack = new Stack<UiElement>([card]);
            while (stack.Count > 0) {
                var element = stack.Pop();
                if (element is StackPanel { Children.Count: >= 2 } panel
                    && panel.Children[0] is Label caption && caption.Text == label
                    && panel.Children[1] is TextBlock value)
                    return value;
                foreach (var child in element.Children) stack.Push(child);
            }
        }
        // Reached only after every tab's cards are searched, so the nullable getters above never
        // actually return null; hence the ! at their uses.
        throw new InvalidOperationException($"drivers.form.json has no read-only field labelled '{label}'.");
    }

    // What this screen draws beside the contract: the rows the declared leaves do not carry.
    public static IReadOnlyList<string> PageRows { get; } = [
        "insuranceExpiry.requiredWhen 'subcontracted': the loader evaluates no requiredWhen, so DriverService refuses the save instead (AB#3398)",
        "Mobile: Accounting's contact directory carries no mobile number, so the field reads — (AB#3398)",
    ];

    // Paint the choice lists (DriverService.OrganizationChoicesAsync / ContactChoicesAsync
    // / PlaceChoicesAsync) and — editing one — bind the stored record.
    public async Task LoadAsync(CancellationToken ct = default) {
        var id = Editing?.Driver.OrganizationId;
        var organizations = await _service.OrganizationChoicesAsync(id, ct).ConfigureAwait(false);
        // A new driver has no organization yet, so no contact choices are fetched and the contact
        // list starts empty.
        var people = id is null
            ? [] : await _service.ContactChoicesAsync(id, ct).ConfigureAwait(false);
        var places = await _service.PlaceChoicesAsync(ct).ConfigureAwait(false);
        var contact = Editing is null ? null : await _service.ContactAsync(Editing.Driver.ContactId, ct).ConfigureAwait(false);
        // The fetches above may resume off the UI thread; every field write below must follow this
        // switch.
        await FrameSwitch.SwitchTo(Ui);
        // Set while the page writes its own selections, so the SelectionChanged handlers wired in
        // the constructor do not start reloads for values being filled in.
        _filling = true;
        try {
            SetRows(Organization, organizations.Select(o => Row(o.Id, ("registeredName", o.Name))));
            SetRows(Contact, people.Select(c => Row(c.ContactId, ("name", c.Name), ("title", c.Role))));
            SetRows(Domicile, places.Select(p => Row(p.Locode, ("locode", p.Locode), ("name", p.Name))));
            Form.Frame.LoadRecord(() => Fill(contact));
        } finally { _filling = false; }
        // Applied after _filling is reset and after the record is bound, so the vendor choice
        // overrides whatever Fill set for Subcontracted.
        if (Subcontract) {
            // IndexOf gives -1 when the contract's item list lacks this text, which leaves the
            // combo unselected.
            Subcontracted.SelectedIndex = Subcontracted.Items.IndexOf(AVendor);
            Form.Frame.Tabs.SelectedIndex = Form.Frame.TabLabels.ToList().IndexOf("Subcontractor");
        }
        // Re-evaluated once the lists, record and subcontract defaults are all in place.
        Form.RefreshSave();
    }

    // "+ add" on the organization lookup: a dialog with the typed name (Cancel + Add).
    // "Add" parks the name under the 'new-organization' pick; DriverService resolves it at save.
    public Dialog AskNewOrganization(RecordFormAdd add) {
        ArgumentNullException.ThrowIfNull(add);
        var name = new TextBox {
            AutoSize = true,
            Placeholder = add.TakesLabel ?? "Full name",
            Text = DriverService.PrefillName(Text("first").Text, Text("last").Text),
        };
        var dialog = new Dialog { Title = add.Label, TitleGlyph = ModuleShell.GlyphFor("add"), Width = 420, Content = name };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Subtle };
        // Enabled state starts from the prefilled name so the button is already usable when first
        // and last were typed on the form.
        var confirm = new Button { Text = "Add", Variant = ButtonVariant.Primary, IsEnabled = name.Text.Trim().Length > 0 };
        name.TextChanged += text => confirm.IsEnabled = text.Trim().Length > 0;
        cancel.Clicked += dialog.Close;
        confirm.Clicked += () => { PickNewOrganization(name.Text); dialog.Close(); };
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(confirm);
        NewOrganizationDialog = dialog;
        // With no Scene the dialog is returned but never shown, and NewOrganizationDialog stays
        // set because the close callback never runs.
        Scene?.ShowDialog(dialog, () => NewOrganizationDialog = null);
        return dialog;
    }

    // "Add": the new organization is a typed name, not yet a row — park the sentinel row
    // and select it; SaveAsync resolves the name.
    public void PickNewOrganization(string name) {
        var trimmed = (name ?? "").Trim();
        // A blank or whitespace name leaves the current pick and any earlier parked name
        // untouched.
        if (trimmed.Length == 0) return;
        NewOrganizationName = trimmed;
        // Only one pending-name row is ever kept: a second "Add" replaces the earlier sentinel
        // instead of listing two "(new)" entries, and its name overwrites NewOrganizationName.
        Organization.Rows.RemoveAll(r => r is Dictionary<string, string> row && row["_id"] == NewOrganizationPick);
        Organization.Rows.Add(Row(NewOrganizationPick, ("registeredName", trimmed + " (new)")));
        Organization.SelectedId = NewOrganizationPick;
        Form.RefreshSave();
    }

    // The organization chosen: the contacts whose company it is — cleared when the new
    // one no longer has the held contact — and the organization's TAX ID.
    public async Task OrganizationChangedAsync(CancellationToken ct = default) {
        // The sentinel is not a stored id, so the lookups are asked with an empty id while a typed
        // name is pending; the contact list and TAX ID follow from whatever the service returns
        // for "".
        var id = Organization.SelectedId is { } picked && picked != NewOrganizationPick ? picked : "";
        // Choosing any real row (or clearing the pick) drops the parked name, so SaveAsync never
        // sends a stale name alongside a real organization id.
        if (Organization.SelectedId != NewOrganizationPick) NewOrganizationName = null;
        var people = await _service.ContactChoicesAsync(id, ct).ConfigureAwait(false);
        var organization = await _service.OrganizationAsync(id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // Read before SetRows replaces the rows, so the held contact can still be compared against
        // the new organization's people.
        var held = Contact.SelectedId;
        SetRows(Contact, people.Select(c => Row(c.ContactId, ("name", c.Name), ("title", c.Role))));
        // The contact is cleared only when the new list lacks it; a contact shared by both
        // organizations stays selected and its reach lines stay as shown.
        if (held is not null && !people.Any(c => c.ContactId == held)) {
            Contact.SelectedIndex = -1;
            ShowReach(null);
        }
        TaxId!.Text = Dash(organization?.TaxId);
    }

    public async Task ShowContactAsync(CancellationToken ct = default) {
        var contact = await _service.ContactAsync(Contact.SelectedId ?? "", ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        ShowReach(contact);
    }

    // The save — DriverService.SaveAsync: the typed draft resolves-or-creates the
    // organization, then saves. A refusal is named in the save rule, never dropped.
    public async Task SaveAsync(CancellationToken ct = default) {
        var organizationId = Organization.SelectedId;
        // The sentinel id never reaches the service: a pending pick is sent as (null id, typed
        // name), a real pick as (id, null name).
        var createOrganizationId = organizationId == NewOrganizationPick ? null : organizationId;
        var createOrganizationName = organizationId == NewOrganizationPick ? NewOrganizationName : null;
        var draft = new DriverDraft(
            createOrganizationId, createOrganizationName,
            Text("first").Text, Text("last").Text, Text("name").Text, Text("cdl").Text,
            Text("twic").Text, Endorsements.SelectedItem ?? "",
            Domicile.SelectedId ?? "", Text("cap").Text,
            Subcontracted.SelectedItem == AVendor,
            Text("settle").Text, Text("insurer").Text, InsuranceExpiry.SelectedDate,
            Contact.IsEnabled ? (Contact.SelectedId ?? "") : "",
            Editing is null);
        var saved = await _service.SaveAsync(draft, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (!saved.Stored) {
            // Both must hold: the service reported a created organization and the page still held
            // a typed name. The parked sentinel is then swapped for the real id, without the "
            // (new)" suffix.
            if (saved.CreatedOrganizationId is { } created && NewOrganizationName is { } name) {
                // Refused after the organization was created: park the resolved row and
                // select it, so a retry creates nothing more.
                Organization.Rows.RemoveAll(r => r is Dictionary<string, string> row && row["_id"] == NewOrganizationPick);
                Organization.Rows.Add(Row(created, ("registeredName", name)));
                // Raised so the programmatic selection does not fire OrganizationChangedAsync and
                // reload contacts mid-refusal.
                _filling = true;
                try { Organization.SelectedId = created; } finally { _filling = false; }
                // Cleared because the organization now exists; the retry sends
                // createOrganizationId = created and a null name.
                NewOrganizationName = null;
            }
            Refusal = saved.Refusal;
            // A refusal with no text still shows the rule, with an empty message, rather than
            // being silently dropped.
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public override void Layout() {
        // Width is pushed to the frame before the base grid lays out, so the frame lays out for
        // the current width.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    private void ShowReach(ContactSummary? contact) {
        Phone!.Text = Dash(contact?.Phone);
        // Always a dash: the contact summary carries no mobile number, as PageRows records.
        Mobile!.Text = "—";
        Email!.Text = Dash(contact?.Email);
    }

    // Bind the stored record (or blanks for a new one) into the fields.
    private void Fill(ContactSummary? contact) {
        var driver = Editing?.Driver;
        Organization.SelectedId = driver?.OrganizationId;
        Text("first").Text = driver?.First ?? "";
        Text("last").Text = driver?.Last ?? "";
        Text("name").Text = driver?.TradingName ?? "";
        Text("cdl").Text = driver?.Cdl ?? "";
        Text("twic").Text = driver?.Twic ?? "";
        // IndexOf yields -1 (no selection) when the stored endorsement text is not among the
        // combo's items.
        Endorsements.SelectedIndex = driver is null ? -1 : Endorsements.Items.IndexOf(driver.Endorsements);
        // An empty stored locode or contact id becomes null so no row is selected rather than
        // matching an empty id.
        Domicile.SelectedId = driver?.DomicileLocode is { Length: > 0 } locode ? locode : null;
        // Invariant culture keeps the digits free of any locale grouping, e.g. 12 prints as "12".
        Text("cap").Text = driver?.TripsPerDay?.ToString(CultureInfo.InvariantCulture) ?? "";
        Contact.SelectedId = driver?.ContactId is { Length: > 0 } contactId ? contactId : null;
        ShowReach(contact);
        // A null Subcontracted flag is treated as on payroll.
        Subcontracted.SelectedIndex = Subcontracted.Items.IndexOf(driver?.Subcontracted == true ? AVendor : OnPayroll);
        TaxId!.Text = Dash(Editing?.Organization?.TaxId);
        Text("settle").Text = driver?.Settlement ?? "";
        Text("insurer").Text = driver?.Insurer ?? "";
        InsuranceExpiry.SelectedDate = driver?.InsuranceExpiry;
    }

    private static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string>> rows) {
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(string id, params (string Key, string Value)[] fields) {
        // Ordinal keys: lookups by "_id" and the column names are exact and case-sensitive.
        var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }
}
