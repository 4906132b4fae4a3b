/*
 * Builds the accounting module's pages and loads the book onto them. The constructor picks the
 * first registered permissions, settlement store and invoice delivery, fixes today's date, and
 * calls Compose. Compose creates the shell, one page per rail caption, and a shared PendingWork
 * ledger, then wires every page event to a service call that ledger tracks. LoadAsync runs every
 * read off the frame, then switches to the frame and fills all the pages at once. The static
 * helpers at the end each carry out one user action: posting an offset, scheduling a bill,
 * reversing a record or rebinding the dashboard period. They report the result through
 * host.Notify.
 */
namespace Ixrito.Accounting;

using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Documents;
using Ixrito.Accounting.Settlement;
using Ixrito.Accounting.Dashboard;
using Ixrito.Accounting.Books;
using Ixrito.Accounting.Ledger;
using Ixrito.Accounting.Parties;
using Ixrito.Accounting.Pricing;
using Ixrito.Accounting.Shared;
using Ixrito.Application;
using Ixrito.Markup;

/// <summary>The accounting module hosted within the Ixrito application.</summary>
public sealed class AccountingHostedModule : IHostedModule
{
    /// <summary>
    /// Caption passed to AddOffRailPage for the sample-ledgers page, so that page is reached
    /// outside the rail's pages dictionary.
    /// </summary>
    public const string SampleLedgersDestination = "Sample ledgers";
    private readonly AccountingApp _app;
    private readonly IBook _book;
    /// <summary>
    /// Null when no settlement store is registered; that skips the settlement reads in
    /// ReadAndShowAsync and most of the settlement wiring in Compose.
    /// </summary>
    private readonly ISettlementStore? _settlements;
    /// <summary>
    /// Taken once at construction, so every read and page keeps this date for the module's
    /// lifetime, even after midnight passes.
    /// </summary>
    private readonly DateOnly _today;
    /// <summary>
    /// Passed to every FrameSwitch.SwitchTo call and to each page's Ui, so widget updates return to
    /// this frame.
    /// </summary>
    private readonly FrameDispatcher? _ui;

    /// <summary>
    /// The collections may be empty, since only their first item is used and a missing one becomes
    /// null. The deliveries argument is null-checked inline at the Compose call instead of with the
    /// checks below.
    /// </summary>
    public AccountingHostedModule(IBook book,
        IAccountingHostServices host,
        Func<AccountingShell, IAccountingNavigator> navigatorFor,
        TimeProvider clock,
        IEnumerable<IAccountingPermissions> permissions,
        IEnumerable<ISettlementStore> settlements,
        IEnumerable<IInvoiceDelivery> deliveries,
        ShellDescription? shellDescription = null, FrameDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(navigatorFor);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(settlements);
        _book = book;
        // With two stores registered, only the first is used, here and in Compose.
        _settlements = settlements.FirstOrDefault();
        // Uses the clock's local time, not UTC, so a local 23:30 counts as that calendar day.
        _today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
        _ui = dispatcher;
        // Compose is static and gets all its state as arguments, so _app is complete before any
        // handler below refers to it.
        _app = Compose(_ui, book, navigatorFor, host, _today, permissions.FirstOrDefault(),
            _settlements, shellDescription,
            (deliveries ?? throw new ArgumentNullException(nameof(deliveries))).FirstOrDefault());
        // A finished reconciliation pass is a new truth on screen: read the
        // book again and show it.
        _app.Reconcile.Finished += () => _app.Work.Track(LoadAsync());
        // New sample ledgers may have brought periods, lines and rows. Reread
        // the whole book and return to the dashboard.
        _app.SampleLedgers.Created += () => _app.Work.Track(ReloadToDashboardAsync());
        // A retry reruns the full load. LoadAsync rethrows after showing the unreadable state, so
        // the tracked task still faults and PendingWork reports it.
        _app.Dashboard.RetryRequested += () => _app.Work.Track(LoadAsync());
        // A page chosen on the rail (already shown by the rail's own handler) reads its data
        // again, so what was stored since, here or by another module, shows: the dashboard
        // rereads the book, a list its rows under its own filter.
        Task read = Task.CompletedTask;
        // The read variable keeps the latest reread task for the ItemInvoked check. Editors,
        // settings, reconcile and sample ledgers have no arm here and get a completed task.
        void Reread() => _app.Work.Track(read = _app.Shell.CurrentPage switch
        {
            DashboardPage => LoadAsync(),
            InvoicesPage page => page.RequeryAsync(),
            BillsPage page => page.RequeryAsync(),
            ContactsPage page => page.RequeryAsync(),
            ChartOfAccountsPage page => page.RequeryAsync(),
            OrganizationsPage page => page.RequeryAsync(),
            ChargeCodesPage page => page.RequeryAsync(),
            RatesPage page => page.RequeryAsync(),
            JournalPage page => page.RequeryAsync(),
            ReportsPage page => page.RequeryAsync(),
            ReceivePaymentsPage page => page.RequeryAsync(),
            SendPaymentsPage page => page.RequeryAsync(),
            OffsetsPage page => page.RequeryAsync(),
            _ => Task.CompletedTask,
        });
        // Compose added its own SelectionChanged handler (the one that shows the page) before this
        // one, so CurrentPage is already the newly chosen page when Reread runs.
        _app.Shell.Nav.SelectionChanged += _ => Reread();
        // A press of the row already selected moves nothing, so only ItemInvoked (raised on every
        // press, after any SelectionChanged) hears it: it reads again unless the read its own
        // selection change started is still under way.
        _app.Shell.Nav.ItemInvoked += _ => { if (read.IsCompleted) Reread(); };
    }

    /// <summary>
    /// If LoadAsync throws, the exception leaves before the dashboard is selected, so the rail
    /// stays where it was.
    /// </summary>
    private async Task ReloadToDashboardAsync()
    {
        await LoadAsync().ConfigureAwait(false);
        await FrameSwitch.SwitchTo(_ui);
        _app.Shell.SelectDestination("Dashboard");
        _app.Shell.ShowPage(_app.Dashboard);
    }

    /// <summary>
    /// Key, Label and Glyph identify the module to the host. Shell and App expose the composed
    /// shell and pages.
    /// </summary>
    public string Key => "accounting";
    public string Label => "Accounting";
    public IconGlyph Glyph => IconGlyph.Ledger;
    public ModuleShell Shell => _app.Shell;
    public AccountingApp App => _app;

    /// <summary>
    /// Cancellation is let through, so a cancelled load neither shows the unreadable state nor
    /// changes any page.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            await ReadAndShowAsync(ct).ConfigureAwait(false);
        }
        catch (Exception fault) when (fault is not OperationCanceledException)
        {
            // An unreadable book is plainly declared, never faked. The catch
            // crosses the await above, so the Surface is touched back on the
            // frame; the fault is then rethrown.
            await FrameSwitch.SwitchTo(_ui);
            _app.Dashboard.ShowUnreadable(fault.Message);
            throw;
        }
    }

    /// <summary>
    /// Every read finishes before any page is touched. A failure partway therefore leaves all pages
    /// on their previous data. The reads run one after another, each through a fresh service over
    /// _book.
    /// </summary>
    private async Task ReadAndShowAsync(CancellationToken ct)
    {
        IReadOnlyList<AccountingPeriod> periods = await _book.PeriodsAsync(ct).ConfigureAwait(false);
        // Example: an empty book gives a single choice, the period For builds from today, and that
        // one period drives the dashboard, the journal month and the report below.
        AccountingPeriod opening = periods.Count > 0 ? periods[0] : AccountingPeriod.For(_today);
        IReadOnlyList<AccountingPeriod> choices = periods.Count > 0 ? periods : new[] { opening };

        DashboardSnapshot dashboard = await new DashboardService(_book)
            .LoadAsync(_today, opening, ct).ConfigureAwait(false);

        InvoiceService invoices = new(_book);
        // Unfiltered roster: the All filter and an empty search string, as in the other roster
        // reads below.
        IReadOnlyList<InvoiceSummary> invoiceRows = await invoices.RosterAsync(InvoiceFilter.All, string.Empty, _today, ct).ConfigureAwait(false);
        InvoiceTotals invoiceTotals = await invoices.TotalsAsync(ct).ConfigureAwait(false);

        IReadOnlyList<BillSummary> bills = await new BillService(_book)
            .RosterAsync(status: null, string.Empty, ct).ConfigureAwait(false);
        IReadOnlyList<Contact> contacts = await new ContactService(_book).RosterAsync(string.Empty, ct).ConfigureAwait(false);

        IReadOnlyList<AccountTreeNode> accounts = await new AccountService(_book)
            .TreeAsync(AccountFilter.All, string.Empty, ct).ConfigureAwait(false);

        IReadOnlyList<Organization> organizations = await new OrganizationService(_book)
            .RosterAsync(string.Empty, ct).ConfigureAwait(false);

        IReadOnlyList<ChargeCode> chargeCodes = await new ChargeCodeService(_book)
            .RosterAsync(string.Empty, ct).ConfigureAwait(false);
        IReadOnlyList<Tariff> rates = await new RateService(_book)
            .RosterAsync(string.Empty, ct).ConfigureAwait(false);

        // The journal shows the opening period, matched by its label.
        IReadOnlyList<JournalEntry> journal = await new JournalService(_book)
            .MonthAsync(opening.Label, ct).ConfigureAwait(false);

        (Reconciliation Header, IReadOnlyList<MatchProposal> Proposals)? reconciliation = null;
        // A null or empty id list leaves the reconcile page untouched. When there are several ids,
        // only the first is opened.
        IReadOnlyList<string>? ids = await _book.ReconciliationIdsAsync(ct).ConfigureAwait(false);
        if (ids is { Count: >= 1 })
        {
            string reconciliationId = ids[0];
            ReconcileService reconcile = new(_book);
            Reconciliation header = await reconcile.OpenAsync(reconciliationId, ct).ConfigureAwait(false);
            IReadOnlyList<MatchProposal> proposals = await reconcile.ProposalsAsync(reconciliationId, ct).ConfigureAwait(false);
            reconciliation = (header, proposals);
        }

        // Profit and loss for the opening period on the cash basis, without a comparative column.
        Report report = await new ReportService(_book).RunAsync(
            ReportStatement.ProfitAndLoss, opening.Label, ReportBasis.Cash, comparative: false, ct: ct).ConfigureAwait(false);

        SettingsService settingsService = new(_book);
        BookSettings settings = await settingsService.SettingsAsync(ct).ConfigureAwait(false);
        IReadOnlyList<PermissionRow> permissions = await settingsService.PermissionsAsync(ct).ConfigureAwait(false);

        IReadOnlyList<SampleLedger> templates =
            await new SampleLedgerService(_book).TemplatesAsync(ct).ConfigureAwait(false);

        (IReadOnlyList<Receipt>, IReadOnlyList<Payment>, IReadOnlyList<OffsettablePair>)? settled = null;
        // Without a store, the three settlement pages are neither read here nor shown below.
        if (_settlements is { } settlementStore)
        {
            SettlementService settlement = new(settlementStore, _book);
            IReadOnlyList<Receipt> receipts = await settlement.ReceiptRosterAsync(string.Empty, ct).ConfigureAwait(false);
            IReadOnlyList<Payment> payments = await settlement.PaymentRosterAsync(string.Empty, ct).ConfigureAwait(false);
            IReadOnlyList<OffsettablePair> offsettable = await settlement.OffsettableRosterAsync(string.Empty, ct).ConfigureAwait(false);
            settled = (receipts, payments, offsettable);
        }

        // This method crossed thread-pool continuations above; the widget tree
        // is frame-owned, so every read-back lands here on the frame.
        await FrameSwitch.SwitchTo(_ui);
        _app.Dashboard.Show(dashboard);
        _app.Dashboard.SetPeriods(choices);
        _app.Invoices.Show(invoiceRows, invoiceTotals);
        _app.Bills.Show(bills);
        _app.Contacts.Show(contacts);
        _app.ChartOfAccounts.Show(accounts);
        _app.Organizations.Show(organizations);
        _app.ChargeCodes.Show(chargeCodes);
        _app.Rates.Show(rates);
        // The same choices list supplies the dashboard periods, the journal months and the report
        // periods.
        _app.Journal.SetMonths(choices);
        _app.Journal.Show(journal);
        if (reconciliation is { } opened)
        {
            _app.Reconcile.Show(opened.Header, opened.Proposals);
        }
        _app.Reports.SetPeriods(choices);
        // A prior period is offered only when the book has two or more periods. For example, two
        // give true, and zero or one give false.
        _app.Reports.Show(report, hasPriorPeriod: periods.Count > 1);
        _app.Settings.Show(settings, permissions);
        _app.SampleLedgers.Show(templates);
        if (settled is { } rows)
        {
            _app.ReceivePayments.Show(rows.Item1);
            _app.SendPayments.Show(rows.Item2);
            _app.Offsets.Show(rows.Item3);
        }
    }

    private static readonly (string Caption, string Detail)[] NotBuilt =
    [
    ];

    /// <summary>
    /// Most pages get their own new service over the same book. The invoice service is shared by
    /// the invoice list and its editors, and the charge-code and contact services built below are
    /// shared by the editors. Nothing is loaded here; data arrives through LoadAsync.
    /// </summary>
    private static AccountingApp Compose(FrameDispatcher? ui, IBook book,
        Func<AccountingShell, IAccountingNavigator> navigatorFor,
        IAccountingHostServices host, DateOnly today,
        IAccountingPermissions? permissions = null,
        ISettlementStore? settlements = null,
        ShellDescription? shellDescription = null,
        IInvoiceDelivery? delivery = null)
    {
        AccountingShell shell = new(shellDescription);
        // The navigator is made from the shell before any page is added, so navigatorFor receives
        // an empty shell.
        IAccountingNavigator navigator = navigatorFor(shell);

        // One ledger per concern: every background read registers here, and its
        // fault is reported through the host, never swallowed in the background.
        PendingWork work = new(fault => host.Notify(
            "That did not complete: " + fault.Message, AccountingNoticeSeverity.Error));

        // The dashboard gets the navigator and host only; its data is pushed in by
        // ReadAndShowAsync and RebindAsync.
        DashboardPage dashboard = new(navigator, host);
        InvoiceService invoiceService = new(book, delivery);
        InvoicesPage invoices = new(invoiceService, host, today);
        BillsPage bills = new(new BillService(book), host, today);
        ContactsPage contacts = new(new ContactService(book), host);
        ChartOfAccountsPage accounts = new(new AccountService(book), host);
        OrganizationsPage organizations = new(new OrganizationService(book), host);
        OrganizationEditor organizationEditor = new(new OrganizationService(book), host);
        ChargeCodesPage chargeCodes = new(new ChargeCodeService(book), host);
        RatesPage rates = new(new RateService(book), today);
        JournalPage journal = new(new JournalService(book), host);
        ReconcilePage reconcile = new(new ReconcileService(book), host);
        ReportsPage reports = new(new ReportService(book), host);
        SettingsPage settings = new(new SettingsService(book), permissions);
        SampleLedgersPage sampleLedgers = new(new SampleLedgerService(book), host);
        // Null when no store is given. The three settlement pages below are built either way.
        SettlementService? settlement = settlements is not null ? new SettlementService(settlements, book) : null;
        ReceivePaymentsPage receivePayments = new(settlement!);
        SendPaymentsPage sendPayments = new(settlement!);
        OffsetsPage offsets = new(settlement!);
        OffsetComposer offsetComposer = new(host);

        // Every page that renders a widget reads back on the frame.
        invoices.Ui = ui;
        bills.Ui = ui;
        contacts.Ui = ui;
        accounts.Ui = ui;
        organizations.Ui = ui;
        organizationEditor.Ui = ui;
        chargeCodes.Ui = ui;
        rates.Ui = ui;
        journal.Ui = ui;
        reconcile.Ui = ui;
        reports.Ui = ui;
        sampleLedgers.Ui = ui;
        receivePayments.Ui = ui;
        sendPayments.Ui = ui;
        offsets.Ui = ui;

        // Read-back work goes through the one application ledger.
        invoices.Working += work.Track;
        bills.Working += work.Track;
        contacts.Working += work.Track;
        accounts.Working += work.Track;
        organizations.Working += work.Track;
        chargeCodes.Working += work.Track;
        invoices.FilterChanged += () => work.Track(invoices.RequeryAsync());
        bills.FilterChanged += () => work.Track(bills.RequeryAsync());
        contacts.FilterChanged += () => work.Track(contacts.RequeryAsync());
        accounts.FilterChanged += () => work.Track(accounts.RequeryAsync());
        organizations.FilterChanged += () => work.Track(organizations.RequeryAsync());
        chargeCodes.FilterChanged += () => work.Track(chargeCodes.RequeryAsync());
        rates.FilterChanged += () => work.Track(rates.RequeryAsync());
        journal.FilterChanged += () => work.Track(journal.RequeryAsync());
        reports.FilterChanged += () => work.Track(reports.RequeryAsync());
        // Each NavigationRequested destination is passed to the navigator, and the ledger tracks
        // the request.
        invoices.NavigationRequested += d => work.Track(navigator.RequestAsync(d));
        contacts.NavigationRequested += d => work.Track(navigator.RequestAsync(d));
        organizations.NavigationRequested += d => work.Track(navigator.RequestAsync(d));
        chargeCodes.NavigationRequested += d => work.Track(navigator.RequestAsync(d));
        journal.NavigationRequested += d => work.Track(navigator.RequestAsync(d));
        // Sends the invoices ticked on the list page. A deletion rereads the list under its
        // current filter.
        invoices.BulkSendRequested += () => work.Track(invoices.SendTickedAsync());
        invoices.Deleted += () => work.Track(invoices.RequeryAsync());

        // A single editor instance serves both creating and editing organizations. The
        // charge-code, contact and invoice editors below are instead built anew on each opening.
        organizations.EditorRequested += (organization, isCreate) =>
        {
            organizationEditor.Edit(organization, isCreate);
            shell.ShowPage(organizationEditor);
        };
        organizationEditor.Working += work.Track;
        reconcile.Working += work.Track;
        sampleLedgers.Working += work.Track;
        settings.Working += work.Track;
        organizationEditor.Cancelled += () => shell.ShowPage(organizations);
        // A save returns to the list and rereads it; a cancel only returns.
        organizationEditor.Saved += _ =>
        {
            shell.ShowPage(organizations);
            work.Track(organizations.RequeryAsync());
        };

        // Shared by every charge-code editor and every invoice editor. The local functions below
        // capture it, and it is assigned before any event can call them.
        ChargeCodeService chargeCodeService = new(book);
        chargeCodes.CreateRequested += () => ShowChargeCodeEditor(null);
        chargeCodes.EditRequested += ShowChargeCodeEditor;

        ContactService contactService = new(book);
        contacts.CreateRequested += () => ShowContactEditor();
        invoices.CreateRequested += () => ShowInvoiceEditor(null);
        invoices.EditRequested += ShowInvoiceEditor;
        // The Invoices destination is selected before the editor is shown, so the editor is the
        // last page shown.
        shell.NewInvoiceInvoked += () =>
        {
            shell.SelectDestination("Invoices");
            ShowInvoiceEditor(null);
        };
        contacts.EditRequested += contact => ShowContactEditor(contact);
        // Linking a contact to an organization is done on the editor's Organizations tab.
        contacts.LinkRequested += contact => ShowContactEditor(contact, ContactEditorPage.OrganizationsTab);
        // Scheduling an approved bill puts it into a pay run of its own.
        bills.ScheduleRequested += bill => work.Track(ScheduleAsync(new BillService(book), bills, bill, host));
        // A report line drills to its account in the chart.
        reports.DrillRequested += code => work.Track(navigator.RequestAsync(
            new AccountingDestination(AccountingModuleId.ChartOfAccounts, code)));

        RateService rateService = new(book);
        // Both rate dialogs receive work.Track so they can report their own background tasks to
        // the shared ledger.
        rates.NewVersionRequested += tariff => ShowTariffDialog(
            TariffVersionDialog.NewVersion(rateService, tariff, today, work.Track));
        rates.EndDateRequested += tariff => ShowTariffDialog(
            TariffVersionDialog.EndDate(rateService, tariff, today, work.Track));
        // A journal reversal is dated with the date fixed at composition.
        journal.ReverseRequested += entry => work.Track(ReverseAsync(
            new JournalService(book), journal, entry, today, host));

        // The editor is shown first and loaded after, so it appears before its data arrives. On
        // close it returns to the list, which is reread only when saved is true.
        void ShowChargeCodeEditor(ChargeCode? code)
        {
            ChargeCodeEditorPage editor = new(chargeCodeService, code) { Ui = ui };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(chargeCodes);
                if (saved)
                {
                    work.Track(chargeCodes.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        }

        // openOn names the tab to open on. Null for both arguments opens a new contact on the
        // editor's default tab.
        void ShowContactEditor(Contact? contact = null, string? openOn = null)
        {
            ContactEditorPage editor = new(contactService, host, contact, openOn) { Ui = ui };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(contacts);
                if (saved)
                {
                    work.Track(contacts.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        }

        // A null invoice opens the editor on a new invoice, as the create request does.
        void ShowInvoiceEditor(InvoiceSummary? invoice)
        {
            InvoiceEditorPage editor = new(invoiceService, chargeCodeService, contactService, host, today, invoice) { Ui = ui };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(invoices);
                if (saved)
                {
                    work.Track(invoices.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        }

        // When rates.Scene is null, no dialog is shown, but the Saved handler is still attached.
        void ShowTariffDialog(TariffVersionDialog dialog)
        {
            dialog.Ui = ui;
            dialog.Saved += _ => work.Track(rates.RequeryAsync());
            rates.Scene?.ShowDialog(dialog);
        }

        // Keys are the rail item texts, compared ordinally, so a caption must match exactly, case
        // included. The dictionary is also handed to AccountingApp.
        Dictionary<string, UiElement> pages = new(StringComparer.Ordinal)
        {
            ["Dashboard"] = dashboard, ["Invoices"] = invoices, ["Bills"] = bills,
            ["Contacts"] = contacts, ["Chart of accounts"] = accounts,
            ["Organizations"] = organizations,
            ["Charge codes"] = chargeCodes, ["Rates"] = rates, ["Journal"] = journal,
            ["Reconcile"] = reconcile, ["Reports"] = reports, ["Settings"] = settings,
            ["Receive payments"] = receivePayments, ["Send payments"] = sendPayments,
            ["Offsets"] = offsets,
        };
        // Each NotBuilt pair adds a StubPage under its caption. A caption already in the
        // dictionary would replace that page.
        foreach ((string caption, string detail) in NotBuilt)
        {
            pages[caption] = new StubPage(caption, detail);
        }

        // The sample-ledgers page is kept off the rail and out of the pages dictionary, so the
        // SelectionChanged handler below never shows it.
        shell.AddOffRailPage(SampleLedgersDestination, sampleLedgers);

        // Index 0, negative indexes and indexes past the end show nothing, and so does a caption
        // with no entry in pages. This handler is attached before the constructor's Reread
        // handler.
        shell.Nav.SelectionChanged += index =>
        {
            if (index <= 0 || index >= shell.Nav.Items.Count)
            {
                return;
            }
            if (pages.TryGetValue(shell.Nav.Items[index].Text, out UiElement? page))
            {
                shell.ShowPage(page);
            }
        };

        // A period change rebinds only the dashboard's net income, not the rest of the book.
        DashboardService service = new(book);
        dashboard.PeriodChanged += period => work.Track(RebindAsync(ui, service, dashboard, period, host));
        // Any SelectionChanged this raises reaches only the handler above, because the
        // constructor's Reread handler is attached later, so composition triggers no reread.
        shell.SelectDestination("Dashboard");
        shell.ShowPage(dashboard);

        // The composer is shown at once. With a store, the second ComposeRequested handler below
        // then fills it in the background.
        offsets.ComposeRequested += () => shell.ShowPage(offsetComposer);
        offsetComposer.Cancelled += () => shell.ShowPage(offsets);
        // The store is copied into a local that the lambdas below capture.
        if (settlements is not null)
        {
            ISettlementStore store = settlements;
            receivePayments.FilterChanged += () => work.Track(receivePayments.RequeryAsync());
            sendPayments.FilterChanged += () => work.Track(sendPayments.RequeryAsync());
            offsets.FilterChanged += () => work.Track(offsets.RequeryAsync());
            // The composer is handed the pair's open invoices and approved bills as it opens.
            offsets.ComposeRequested += () => work.Track(ComposeOffsetAsync(ui, store, offsets, offsetComposer));
            // The composer hands over only the offset; the store supplies the
            // open documents.
            offsetComposer.PostRequested += offset => work.Track(
                PostOffsetAsync(ui, settlement!, store, offset, offsets, shell, host));
            // After a successful reversal, the receipts roster is reread first, then the offsets
            // roster, one after the other.
            receivePayments.ReverseRequested += receipt => work.Track(ReverseAsync(
                settlement!, SettlementKind.Receipt, receipt.Id, host,
                async () =>
                {
                    await receivePayments.RequeryAsync().ConfigureAwait(false);
                    await offsets.RequeryAsync().ConfigureAwait(false);
                }));
            sendPayments.ReverseRequested += payment => work.Track(ReverseAsync(
                settlement!, SettlementKind.Payment, payment.Id, host,
                async () =>
                {
                    await sendPayments.RequeryAsync().ConfigureAwait(false);
                    await offsets.RequeryAsync().ConfigureAwait(false);
                }));
        }
        else
        {
            // Without a store, a post request only returns to the offsets list and saves nothing.
            offsetComposer.PostRequested += _ => shell.ShowPage(offsets);
        }

        // Work is set through the initializer, so the constructor can track its own reloads on the
        // same ledger.
        return new AccountingApp(shell, dashboard, invoices, bills, contacts, accounts,
            organizations, organizationEditor, chargeCodes, rates, journal, reconcile,
            reports, settings, sampleLedgers, receivePayments, sendPayments, offsets,
            offsetComposer, pages) { Work = work };
    }

    /// <summary>
    /// Open invoices and bills are read fresh from the store at posting time, not taken from the
    /// composer. A refusal is shown with Attention and leaves the composer on screen. Every
    /// exception is caught and reported, so the tracked task never faults.
    /// </summary>
    private static async Task PostOffsetAsync(FrameDispatcher? ui, SettlementService service,
        ISettlementStore store, Offset offset, OffsetsPage roster, AccountingShell shell,
        IAccountingHostServices host)
    {
        // The pair's two sets of documents are read here, from the store.
        try
        {
            IReadOnlyList<SettleableDocument> invoices = await store.OpenInvoicesAsync(offset.OrganizationId).ConfigureAwait(false);
            IReadOnlyList<SettleableDocument> bills = await store.OpenApprovedBillsAsync(offset.OrganizationId).ConfigureAwait(false);
            SettlementOutcome<Offset> outcome = await service.OffsetAsync(offset, invoices, bills).ConfigureAwait(false);
            if (!outcome.Posted)
            {
                host.Notify(outcome.Refusal!, AccountingNoticeSeverity.Attention);
                return;
            }
            // Spent is formatted with N2 under the current culture; for example, 1234.5 shows as
            // 1,234.50 under en-US.
            host.Notify(
                $"Offset {outcome.Saved!.Id} posted through 1-1250"
                + $" — {outcome.Saved.Spent:N2} settled both ways.",
                AccountingNoticeSeverity.Confirmation);
            await roster.RequeryAsync().ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            shell.ShowPage(roster);
        }
        catch (Exception fault)
        {
            host.Notify("The offset could not be posted: " + fault.Message, AccountingNoticeSeverity.Error);
        }
    }

    /// <summary>
    /// No exceptions are caught here, so a failed read faults the tracked task and PendingWork
    /// reports it.
    /// </summary>
    private static async Task ComposeOffsetAsync(FrameDispatcher? ui, ISettlementStore store,
        OffsetsPage roster, OffsetComposer composer)
    {
        // The pair is taken when the request is made, before the reads below.
        if (roster.Selected is not { } pair)
        {
            return;
        }
        IReadOnlyList<SettleableDocument> invoices = await store.OpenInvoicesAsync(pair.OrganizationId).ConfigureAwait(false);
        IReadOnlyList<SettleableDocument> bills = await store.OpenApprovedBillsAsync(pair.OrganizationId).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(ui);
        // The organization list is cleared and reloaded with the pair's id alone, then selected,
        // so the composer can only target that organization.
        composer.Organization.Items.Clear();
        composer.Organization.Items.Add(pair.OrganizationId);
        composer.Organization.SelectedIndex = 0;
        composer.Show(invoices, bills);
    }

    /// <summary>
    /// Commits a pay run holding just this bill. A refusal text becomes a Warning notice, otherwise
    /// a Success notice names the run. The list is reread in both cases.
    /// </summary>
    private static async Task ScheduleAsync(BillService service, BillsPage page, BillSummary bill,
        IAccountingHostServices host)
    {
        // No catch here, so a thrown commit skips the reread and faults the tracked task.
        PayRunOutcome outcome = await service.CommitPayRunAsync([bill]).ConfigureAwait(false);
        host.Notify(outcome.Refusal ?? $"{bill.Number} scheduled in pay run {outcome.Number}.",
            outcome.Refusal is null ? AccountingNoticeSeverity.Success : AccountingNoticeSeverity.Warning);
        await page.RequeryAsync().ConfigureAwait(false);
    }

    private static async Task ReverseAsync(SettlementService service,
        SettlementKind kind, string id, IAccountingHostServices host,
        Func<Task> reread)
    {
        // A reversal is an audit-bearing change: every line the row settled is
        // open again, and the row itself stays — reversed, never deleted.
        if (!await host.ConfirmAsync("Reverse " + id + "?",
            "Everything it settled is open again. The record stays — it is reversed, never deleted.",
            "Reverse").ConfigureAwait(false))
        {
            // A declined confirmation returns before any change, notice or reread.
            return;
        }
        try
        {
            await service.ReverseAsync(kind, id).ConfigureAwait(false);
            host.Notify(id + " reversed — every line it settled is open again.",
                AccountingNoticeSeverity.Confirmation);
            // The reread runs only after a successful reversal. If the reread throws, it is
            // reported with the same could-not-be-reversed message.
            await reread().ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            host.Notify(id + " could not be reversed: " + fault.Message, AccountingNoticeSeverity.Error);
        }
    }

    /// <summary>
    /// Unlike the settlement reversal, this asks for no confirmation. The reversing entry is dated
    /// on, and the list is reread after the notice.
    /// </summary>
    private static async Task ReverseAsync(JournalService service,
        JournalPage? page, JournalEntry entry, DateOnly on,
        IAccountingHostServices host)
    {
        try
        {
            JournalEntry reversal = await service.ReverseAsync(entry, on).ConfigureAwait(false);
            host.Notify(entry.Id + " reversed by " + reversal.Id + " — the original stays.",
                AccountingNoticeSeverity.Confirmation);
            await page!.RequeryAsync().ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            host.Notify("Could not reverse " + entry.Id + ": " + fault.Message,
                AccountingNoticeSeverity.Error);
        }
    }

    /// <summary>
    /// Only the net-income figure is rebound. A failure is reported with the period's label and not
    /// rethrown, so the dashboard keeps what it showed.
    /// </summary>
    private static async Task RebindAsync(FrameDispatcher? ui, DashboardService service,
        DashboardPage page, AccountingPeriod period, IAccountingHostServices host)
    {
        try
        {
            ProfitAndLoss nextMonth = await service.RebindPeriodAsync(period).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            page.ShowNetIncome(nextMonth);
        }
        catch (Exception fault)
        {
            host.Notify("Could not read " + period.Label + ": " + fault.Message,
                AccountingNoticeSeverity.Error);
        }
    }
}
