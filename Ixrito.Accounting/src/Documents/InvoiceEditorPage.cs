/*
 * Builds an invoice record form from a JSON form contract and wires its fields together. Picking a
 * customer sets the terms, terms and the issue date derive the due date unless the user overrides
 * it, and each line's amount is quantity times unit price. Loading, saving and status moves call
 * the services first, then switch back through Ui before touching any control. Event-started tasks
 * are handed out through Working, and the page reports the end of editing through Closed.
 * LoadAsync has to run before the customer and charge-code lists have any content, because the
 * field handlers read the cached _customers and _codes.
 */
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Markup;
using System.Globalization;

namespace Ixrito.Accounting.Documents;

/// The invoice editor, a Frame record-form page: bill-to and send-to pickers,
/// issue/terms/due with terms deriving due, the Lines collection with derived
/// read-only amounts, and the state machine's commands shown as enablement,
/// never hidden buttons.
public sealed class InvoiceEditorPage : Grid
{
    /// Payment reads and records arrive later.
    public const string PaymentNotice =
        "Recording a payment opens the receipt form, which arrives with AB#3173. Use Receive payments meanwhile.";

    public const string LinesTab = "Lines";
    /// <summary>
    /// These command names go to Frame.ShowCommands and are matched again in the CommandInvoked
    /// handler, where any name other than send or void is moved as Paid.
    /// </summary>
    public const string SendCommand = "send";
    public const string PaymentCommand = "recordPayment";
    public const string VoidCommand = "void";

    /// Notice text on the "New organization" option until the loader's add
    /// dialog is drawn here.
    public const string AddNotice =
        "Adding an organization from here arrives with the loader's add dialog. Create it under Organizations meanwhile.";

    /// Frame's marshalled collaborators.
    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// Raised with true after a save is accepted, and with false on cancel or back.
    /// </summary>
    public event Action<bool>? Closed;
    /// <summary>
    /// Carries each async task that an event handler starts, since handlers cannot await. Nothing
    /// in this class awaits these tasks.
    /// </summary>
    public event Action<Task>? Working;

    private readonly InvoiceService _invoices;
    private readonly ChargeCodeService _chargeCodes;
    private readonly ContactService _contacts;
    private readonly IAccountingHostServices _host;
    /// <summary>
    /// This date is the issue date for a new invoice, and the base for due derivation whenever no
    /// issue date is picked.
    /// </summary>
    private readonly DateOnly _today;
    /// <summary>
    /// Stays empty until LoadAsync, so TermsIndex and CustomerChanged find no customer before then.
    /// </summary>
    private IReadOnlyList<Organization> _customers = Array.Empty<Organization>();
    /// <summary>
    /// OptionRows reads this at call time, so the charge-code column lists the codes from the
    /// latest load.
    /// </summary>
    private IReadOnlyList<ChargeCode> _codes = Array.Empty<ChargeCode>();

    public InvoiceEditorPage(
        InvoiceService invoices,
        ChargeCodeService chargeCodes,
        ContactService contacts,
        IAccountingHostServices host,
        DateOnly today,
        InvoiceSummary? invoice)
    {
        _invoices = invoices ?? throw new ArgumentNullException(nameof(invoices));
        _chargeCodes = chargeCodes ?? throw new ArgumentNullException(nameof(chargeCodes));
        _contacts = contacts ?? throw new ArgumentNullException(nameof(contacts));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _today = today;
        Editing = invoice;

        Form = RecordForm.Build(AccountingContracts.Form("invoices.form.json"), create: invoice is null);
        Form.Frame.RecordNoun = "invoice";
        Form.Frame.ShowHeader(
            invoice is null ? "New invoice" : $"{invoice.Number} · {invoice.CustomerLabel}",
            Form.Contract.Subline);
        // A new invoice has no status, so null is shown.
        Form.ShowStatus(invoice?.Status.ToString(), null);

        // The cascade: the customer on file derives its own terms, which
        // derive due; a hand-set due row keeps the user's date.
        Customer.SelectionChanged += _ =>
        {
            CustomerChanged();
        };
        Issued.SelectedDateChanged += _ =>
        {
            DeriveDue();
        };
        Terms.SelectionChanged += _ =>
        {
            DeriveDue();
        };
        DueOverride.CheckedChanged += overridden =>
        {
            // Unchecking the override rederives at once. Checking it keeps the date currently
            // shown.
            if (!overridden) DeriveDue();
        };

        // Lines: the charge-code column lists the current codes, amount
        // derives read-only.
        Lines.Derive = (row, _, column) =>
            column.Key == "amount" ? Amount(row)?.ToString("N2", CultureInfo.InvariantCulture) ?? "" : null;
        // Each code row carries its id under both _id and chargeCodeId. Every other column gets no
        // options.
        Lines.OptionRows = column => column.Key == "chargeCode"
            ? _codes.Select(c => (object)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["_id"] = c.Id,
                ["chargeCodeId"] = c.Id,
                ["code"] = c.Code,
                ["name"] = c.Name,
            })
            : Array.Empty<object>();
        // Each line edit rechecks whether saving is allowed.
        Lines.Changed += () => Form.RefreshSave();

        // Commands: the draft is the self transition, status commands enable
        // by state, payment answers with a notice since its surface is not built yet.
        Form.TransitionRequested += to => Working?.Invoke(MoveAsync(to));
        // Translates a command name into the target status that MoveAsync expects.
        Form.Frame.CommandInvoked += name =>
            Working?.Invoke(MoveAsync(name switch
            {
                SendCommand => "Sent",
                VoidCommand => "Void",
                _ => "Paid",
            }));

        // Add-a-thing: the add dialog is not drawn here, so the option
        // answers with a notice.
        Form.AddRequested += (_, _) => _host.Notify(AddNotice);

        // With no invoice, all three commands are drawn disabled.
        ShowCommands(invoice);

        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        // One star row and one star column let the frame root fill the whole page.
        Add(Form.Frame.Root, column: 0, row: 0);
    }

    public RecordForm Form { get; }
    public InvoiceSummary? Editing { get; private set; }
    public string? Refusal { get; private set; }

    public LookupBox Customer => Form.Field<LookupBox>("customerId");
    public LookupBox SendsTo => Form.Field<LookupBox>("sendsTo");
    public DatePicker Issued => Form.Field<DatePicker>("issued");
    public ComboBox Terms => Form.Field<ComboBox>("terms");
    public DatePicker Due => Form.Field<DatePicker>("due");
    public CheckBox DueOverride => Form.Field<CheckBox>("dueOverride");
    /// <summary>
    /// This is evaluated on every access and throws if the form contract has no Lines tab.
    /// </summary>
    public CollectionTab Lines => Form.Collection(LinesTab)
        ?? throw new InvalidOperationException("invoices.form.json has no 'Lines' tab.");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The three reads run before SwitchTo. ConfigureAwait(false) may leave them off the UI
        // thread.
        var customers = await _invoices.CustomerChoicesAsync(ct).ConfigureAwait(false);
        // Retired charge codes are dropped, so they cannot be picked on a line.
        var codes = (await _chargeCodes.RosterAsync("", ct).ConfigureAwait(false)).Where(c => !c.IsRetired).ToList();
        // Only an existing invoice is opened. A new one fills from null.
        var detail = Editing is null ? null : await _invoices.OpenAsync(Editing.Number, ct).ConfigureAwait(false);
        await Ui.SwitchTo();

        _customers = customers;
        _codes = codes;
        Customer.Rows.Clear();
        Customer.Rows.AddRange(customers.Select(o => (object)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["_id"] = o.Id, ["organizationId"] = o.Id, ["name"] = o.Name,
        }));
        // Fill runs inside the frame's LoadRecord, with the customer list already populated so the
        // selection can resolve.
        Form.Frame.LoadRecord(() => Fill(detail));
        Form.RefreshSave();
        // Loads recipients for the customer Fill selected. A new invoice has none, so no
        // recipients load.
        if (Customer.SelectedId is { } customerId)
            Working?.Invoke(LoadRecipientsAsync(customerId));
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        var lines = ReadLines();
        // With no customer picked, an empty id goes to the service, which decides whether to
        // refuse it.
        var customerId = Customer.SelectedId ?? "";
        var issued = Issued.SelectedDate ?? _today;
        // With no invoice being edited, a new draft is created. Otherwise the draft under the
        // edited number is updated.
        var outcome = Editing is null
            ? await _invoices.CreateDraftAsync(customerId, issued, lines, Due.SelectedDate, ct).ConfigureAwait(false)
            : await _invoices.UpdateDraftAsync(Editing.Number, customerId, issued, lines, Due.SelectedDate, ct).ConfigureAwait(false);
        await Ui.SwitchTo();
        // A refusal keeps the page open and shows the rule with save still enabled, so the user
        // can correct and retry.
        if (outcome.Refusal is { } refusal)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal, canSave: true);
            return;
        }
        Refusal = null;
        // The record is marked saved before Closed(true) lets the host leave the page.
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public async Task MoveAsync(string to, CancellationToken ct = default)
    {
        // A new, unsaved invoice has no number to move, so every command is ignored.
        if (Editing is not { } invoice)
            return;
        // Paid only shows the payment notice. It changes nothing and reloads nothing.
        if (to == "Paid")
        {
            await Ui.SwitchTo();
            Refusal = PaymentNotice;
            _host.Notify(PaymentNotice);
            return;
        }
        // Void asks for confirmation first. Declining returns without reloading or touching
        // Refusal.
        if (to == "Void" && !await _host.ConfirmAsync(
            "Void " + invoice.Number + "?",
            "A void keeps its number and cannot be undone.",
            "Void",
            ct).ConfigureAwait(false))
            return;

        string? refusal = null;
        if (to == "Sent")
        {
            var result = await _invoices.SendAsync(invoice.Number, ct: ct).ConfigureAwait(false);
            // A send that is not accepted turns its outcome detail into the refusal text.
            refusal = result.Outcome.Accepted ? null : result.Outcome.Detail;
        }
        else if (to == "Void")
        {
            var result = await _invoices.VoidAsync(invoice.Number, ct).ConfigureAwait(false);
            refusal = result.Refusal;
        }
        // The invoice is reopened even after a refusal, so the status and the enabled commands
        // reflect what the service now holds.
        var detail = await _invoices.OpenAsync(invoice.Number, ct).ConfigureAwait(false);
        await Ui.SwitchTo();
        Editing = detail.Summary;
        Refusal = refusal;
        Form.ShowStatus(detail.Summary.Status.ToString(), null);
        ShowCommands(detail.Summary);
        // Only refused moves raise a notice. Accepted ones just redraw.
        if (refusal is not null)
            _host.Notify(refusal, AccountingNoticeSeverity.Refused);
    }

    /// Drawing: Frame decides single or split from the page's width.
    public override void Layout()
    {
        // Width is applied before base layout so the frame picks single or split before the
        // children are arranged.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private void ShowCommands(InvoiceSummary? invoice)
    {
        // All three commands are always listed. Only their enablement follows the invoice state.
        Form.Frame.ShowCommands(new[]
        {
            (SendCommand, "Send", invoice is not null && InvoiceService.SendState(invoice).Enabled),
            (PaymentCommand, "Record payment", invoice is not null && InvoiceService.RecordPaymentState(invoice).Enabled),
            (VoidCommand, "Void", invoice is not null && InvoiceService.VoidState(invoice).Enabled),
        });
    }

    private void Fill(InvoiceDetail? detail)
    {
        var invoice = detail?.Summary;
        // An empty customer id becomes no selection rather than an id that matches nothing.
        Customer.SelectedId = invoice?.Customer is { Length: > 0 } customer ? customer : null;
        Issued.SelectedDate = invoice?.Issued ?? _today;
        // Terms come from the customer's current customer role, not from the invoice, and the
        // index is -1 when none match.
        Terms.SelectedIndex = TermsIndex(Customer.SelectedId);
        // Due is set after terms, so the stored due date is what shows even if selecting the terms
        // rederived it.
        Due.SelectedDate = invoice?.Due;
        // Numbers are written in invariant culture so Number can parse them back unchanged.
        Lines.Show((detail?.Lines ?? Array.Empty<DocumentLine>()).Select(l =>
            (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["id"] = l.Id,
                ["description"] = l.Description,
                ["quantity"] = l.Quantity.ToString(CultureInfo.InvariantCulture),
                ["unitPrice"] = l.UnitPrice.ToString(CultureInfo.InvariantCulture),
                ["chargeCode"] = l.ChargeCodeId,
            }));
        if (Form.Field<TextBlock>("number") is { } number)
            number.Text = invoice?.Number ?? "";
        // Delivery fields are filled only when the invoice has a delivery. Otherwise they keep
        // their previous text.
        if (detail?.Delivery is { } delivery)
        {
            SetRead("delivery.to", delivery.To ?? "no address");
            SetRead("delivery.at", delivery.At.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture));
            SetRead("delivery.accepted", delivery.Accepted ? "Accepted" : "Refused");
            SetRead("delivery.detail", delivery.Detail);
        }
    }

    private int TermsIndex(string? customerId)
    {
        var role = _customers.FirstOrDefault(o => o.Id == customerId)?.Roles
            .FirstOrDefault(r => r.Kind == PartyRoleKind.Customer);
        // IndexOf returns -1 when the role's terms are not in the combo list, which leaves nothing
        // selected.
        return role is null ? -1 : Terms.Items.IndexOf(role.Terms);
    }

    // The pick sets the customer's terms, rederives due and reloads the
    // recipients of the chosen customer.
    private void CustomerChanged()
    {
        // Terms change only when the picked organization has a customer role whose terms appear in
        // the list. Otherwise the previous terms stay.
        if (_customers.FirstOrDefault(o => o.Id == Customer.SelectedId) is { } organization
            && organization.Roles.FirstOrDefault(r => r.Kind == PartyRoleKind.Customer) is { } role
            && Terms.Items.IndexOf(role.Terms) is { } index and >= 0)
            Terms.SelectedIndex = index;
        DeriveDue();
        if (Customer.SelectedId is { } customerId)
            Working?.Invoke(LoadRecipientsAsync(customerId));
    }

    private async Task LoadRecipientsAsync(string organizationId)
    {
        // This call takes no cancellation token, so a quick change of customer can leave an
        // earlier load running.
        var people = await _contacts.ForOrganizationAsync(organizationId).ConfigureAwait(false);
        await Ui.SwitchTo();
        SendsTo.Rows.Clear();
        // Archived contacts and contacts with an empty email are left out, since there is no
        // address to send to.
        SendsTo.Rows.AddRange(people.Where(p => !p.Contact.IsArchived && p.Contact.Email.Length > 0).Select(p =>
            (object)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["_id"] = p.Contact.Id,
                ["contactId"] = p.Contact.Id,
                ["name"] = p.Contact.Name,
                ["email"] = p.Contact.Email,
            }));
        // Preselects the contact linked to this organization as primary. This can be null, or an
        // id that was filtered out above.
        SendsTo.SelectedId = people.FirstOrDefault(p => p.Links.Any(l => l.OrganizationId == organizationId && l.IsPrimary))?.Contact.Id;
    }

    /// Due on receipt has no due date and an overridden date is the user's.
    private void DeriveDue()
    {
        // An overridden due date belongs to the user and is never rederived.
        if (DueOverride.IsChecked)
            return;
        // Due changes only when terms are selected, and is cleared when DueOn yields no date;
        // otherwise the shown due date is left as it is. Issue date falls back to today.
        if (Terms.SelectedItem is { } term)
            Due.SelectedDate = InvoiceService.DueOn(term, Issued.SelectedDate ?? _today);
    }

    private IReadOnlyList<DocumentLine> ReadLines()
    {
        var lines = new List<DocumentLine>();
        // Lines are read from the collection's current values. Unparseable quantities and prices
        // become 0, unlike Amount, which shows blank for them.
        lines.AddRange(Lines.Values.Select(r => new DocumentLine(
            r.GetValueOrDefault("id") ?? "",
            r.GetValueOrDefault("description") ?? "",
            Number(r.GetValueOrDefault("quantity")) ?? 0,
            Number(r.GetValueOrDefault("unitPrice")) ?? 0)
        {
            ChargeCodeId = r.GetValueOrDefault("chargeCode"),
        }));
        return lines;
    }

    /// The derived amount: quantity × unit price, null while either is unset.
    private static decimal? Amount(IReadOnlyDictionary<string, string> row)
        => Number(row.GetValueOrDefault("quantity")) is { } quantity && Number(row.GetValueOrDefault("unitPrice")) is { } unitPrice
            ? quantity * unitPrice
            : null;

    /// <summary>
    /// Parses in invariant culture with thousands separators allowed. For example, "1,234.5" gives
    /// 1234.5 and "abc" gives null, so the amount 1234.5 × 2 shows as "2,469.00".
    /// </summary>
    private static decimal? Number(string? text)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    private void SetRead(string key, string text)
    {
        // Keys the form contract does not draw are skipped silently.
        if (Form.Field<TextBlock>(key) is { } block)
            block.Text = text;
    }

    /// Facet consumers the kit still lacks, beyond lookup-row arrays.
    public static IReadOnlyList<string> NotBound { get; } = new[]
    {
        "sendsTo: drawn, not stored; send finds the customer's primary contact (stored-vs-derived is one of Morgan's five conflicts)",
        "customerId options.add (New organization): the loader's add dialog, not drawn here",
        "Record payment: the receipt form is AB#3173",
    };
}
