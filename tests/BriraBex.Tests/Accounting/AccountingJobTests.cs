/*
 * Integration tests that compose the accounting module against a MongoDB fixture and drive it end
 * to end: ledger seeding, invoices, receipts, bills and pay runs, offsets, reports, the dashboard,
 * agent tools, the drayage bridge and the hosted UI. Each test opens its own Books handle through
 * OpenAsync and disposes it with using. The helpers PartyAsync, SentInvoiceAsync,
 * ApprovedBillAsync, Line and Today come from the statically imported Books type. Accounting
 * checks read back through books.Book, usually by journal source and document number, and compare
 * exact postings, statuses and outstanding amounts. UI tests run on a dedicated thread with a
 * FrameDispatcher captured at composition, render a 1280×800 scene and settle after each press
 * until the module's work is idle and no frames are pending; the nested Screen type wraps that
 * open, click and settle cycle.
 */
using Ixrito;
using Ixrito.Accounting;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Documents;
using Ixrito.Accounting.Parties;
using Ixrito.Accounting.Storage;
using Ixrito.Application;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Drayage.Accounting;
using Ixrito.Drayage.Application;
using Ixrito.Hosting;
using Ixrito.Markup;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using System.Diagnostics;
using static BriraBex.Tests.Accounting.Books;

namespace BriraBex.Tests.Accounting;

/// <summary>One test a job of the accounting module, composed as the program composes it.</summary>
/// <remarks>In the process-environment collection: the boot reads IXRITO_PRODUCT/IXRITO_ENVIRONMENT (OneLedger).</remarks>
[Collection("process environment")]
public sealed class AccountingJobTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Opening the books boots the module; the test checks what the boot seeded, then runs every
    /// registered boot again and expects it to write nothing.
    /// </summary>
    [Fact]
    public async Task The_boot_seeds_the_starter_ledger_once()
    {
        using var books = await OpenAsync(mongo);
        // Exactly one boot reported seeding on open, and its report counts the records written
        // under each collection key.
        var seed = Assert.Single(books.Seeded);
        // The accounts written must match the embedded starter ledger whose Id equals Seed, so a
        // partial seed fails here.
        Assert.Equal(StarterLedgers.Embedded.Single(t => t.Id == Seed).Accounts.Count, seed.Report!.Written["accounts"]);
        Assert.True(seed.Report.Written["chargeCodes"] > 0);
        var codes = (await books.Book.AccountsAsync()).Select(a => a.Code).ToHashSet();
        // Superset passes when the stored chart holds at least these four codes, which the later
        // tests post to.
        Assert.Superset(new HashSet<string> { "1-1100", "1-1200", "1-1250", "2-2000" }, codes);
        Assert.True((await books.Book.ProfileAsync()).HasChart);

        // Running the boots a second time over the same database is the idempotence check: every
        // count in the second report must be zero.
        var again = Assert.Single(await ModuleBoot.RunAsync(books.Services.GetServices<IModuleBoot>(), null));
        Assert.All(again.Report!.Written.Values, written => Assert.Equal(0, written));
        // Naming a ledger that is not embedded must fail at registration with ArgumentException.
        Assert.Throws<ArgumentException>(() => AccountingStorageRegistration.AddAccountingStorage(
            new ServiceCollection(), mongo.ConnectionString, books.Database, "no-such-ledger"));
    }

    /// <summary>
    /// Traces one invoice: lines of 2×100 and 1×50 give a draft of 250, due 30 days after Today and
    /// numbered INV-0001 as the first in a fresh database.
    /// </summary>
    [Fact]
    public async Task An_invoice_is_drafted_then_sent_into_one_balanced_entry_and_voiding_reverses_it()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var invoices = books.Get<InvoiceService>();

        var draft = (await invoices.CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 2, 100m), Line("DRY-200-FS", 1, 50m)])).Created!;
        Assert.Equal(("INV-0001", InvoiceStatus.Draft, 250m, Today.AddDays(30)),
            (draft.Summary.Number, draft.Summary.Status, draft.Summary.Amount, draft.Summary.Due));
        // A draft posts nothing; the journal only gets an entry once the invoice is sent.
        Assert.Empty(await books.Book.JournalBySourceAsync(DocumentPosting.InvoicesSource, "INV-0001"));

        var sent = await invoices.SendAsync("INV-0001", "ap@harbor.test");
        Assert.True(sent.Outcome.Accepted);
        Assert.Equal(InvoiceStatus.Sent, sent.Invoice.Summary.Status);
        // The fake delivery records each send, so after one send it holds a single pair of number
        // and address.
        Assert.Equal([("INV-0001", "ap@harbor.test")], books.Delivery.Sent);
        // A second send of the same invoice; the single-entry assertion below expects it not to
        // post a second journal entry.
        await invoices.SendAsync("INV-0001", "ap@harbor.test");
        var entry = Assert.Single(await books.Book.JournalBySourceAsync(DocumentPosting.InvoicesSource, "INV-0001"));
        Assert.True(entry.IsBalanced);
        // Receivables 1-1200 are debited 250 against credits of 200 to 4-1000 and 50 to 4-2000,
        // one revenue account per charge code; credits are negative, so the postings sum to zero.
        Assert.Equal([("1-1200", 250m), ("4-1000", -200m), ("4-2000", -50m)], entry.Postings.Select(p => (p.AccountCode, p.Amount)));

        var voided = await invoices.VoidAsync("INV-0001");
        Assert.Equal(InvoiceStatus.Void, voided.Invoice!.Summary.Status);
        var entries = await books.Book.JournalBySourceAsync(DocumentPosting.InvoicesSource, "INV-0001");
        // Voiding adds a reversing entry that points back at the original through ReversalOf, and
        // the original stays in the journal.
        Assert.Equal(entry.Id, Assert.Single(entries, e => e.ReversalOf is not null).ReversalOf);
        // Across the original and its reversal, receivables net to 250 − 250 = 0.
        Assert.Equal(0m, entries.SelectMany(e => e.Postings).Where(p => p.AccountCode == "1-1200").Sum(p => p.Amount));
        // A second void is answered with a refusal message, not another reversal.
        Assert.EndsWith("already void.", (await invoices.VoidAsync("INV-0001")).Refusal);
    }

    /// <summary>
    /// Settles one 300 invoice line through receipts, checking the refusals for over-allocation
    /// before anything posts.
    /// </summary>
    [Fact]
    public async Task A_receipt_allocated_to_an_invoice_line_reduces_what_is_owed_and_its_reversal_restores_it()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var number = (await books.SentInvoiceAsync(customer.Id, Line("DRY-100-LH", 1, 300m))).Summary.Number;
        var settlement = new SettlementService(books.Store, books.Book);
        var open = await books.Store.OpenInvoicesAsync(customer.Id);
        var line = Assert.Single(Assert.Single(open).Lines).Id;
        // Local factory for a receipt deposited to 1-1100 with one allocation of the given amount
        // to the invoice's only line.
        Receipt Receipt(string id, decimal arrived, decimal allocated) => new(id, customer.Id, arrived, "1-1100", Today,
            [new Allocation(id + "-1", id, SettlementKind.Receipt, number, line, allocated, Today)]);

        // Allocating 120 out of 100 that arrived is refused, and the refusal names what arrived.
        Assert.Contains("arrived", (await settlement.ReceiveAsync(Receipt("RCT-1", 100m, 120m), open)).Refusal);
        // With 400 arrived, allocating 350 to a line owing 300 is refused, and the refusal names
        // what is owed.
        Assert.Contains("owes", (await settlement.ReceiveAsync(Receipt("RCT-1", 400m, 350m), open)).Refusal);
        // Applying 100 of 300 leaves 200 outstanding, both on the invoice and in the book's
        // invoice totals.
        Assert.True((await settlement.ReceiveAsync(Receipt("RCT-1", 100m, 100m), open)).Posted);
        Assert.Equal(200m, (await books.Book.InvoiceAsync(number)).Summary.Outstanding);
        Assert.Equal(200m, (await books.Book.InvoiceTotalsAsync()).Outstanding);

        // The open invoices are read again so the second receipt sees 200 owed rather than the
        // earlier 300; paying that 200 leaves nothing open.
        Assert.True((await settlement.ReceiveAsync(Receipt("RCT-2", 200m, 200m), await books.Store.OpenInvoicesAsync(customer.Id))).Posted);
        Assert.Equal(InvoiceStatus.Paid, (await books.Book.InvoiceAsync(number)).Summary.Status);
        Assert.Empty(await books.Store.OpenInvoicesAsync(customer.Id));

        // Reversing the second receipt reopens the invoice at Sent with 200 owed again, and its
        // roster row stays listed, marked reversed.
        await settlement.ReverseAsync(SettlementKind.Receipt, "RCT-2");
        var reopened = (await books.Book.InvoiceAsync(number)).Summary;
        Assert.Equal((InvoiceStatus.Sent, 200m), (reopened.Status, reopened.Outstanding));
        Assert.True((await settlement.ReceiptRosterAsync("RCT-2")).Single().IsReversed);
    }

    /// <summary>
    /// A 100 bill made of 80 and 20 starts in ToApprove with a document attached, and a pay run
    /// refuses it until it is approved.
    /// </summary>
    [Fact]
    public async Task A_bill_approved_posts_a_balanced_entry_then_goes_into_a_pay_run_and_is_paid()
    {
        using var books = await OpenAsync(mongo);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        var bills = new BillService(books.Book);
        var bill = (await bills.CreateAsync(vendor.Id, Today.AddDays(14), [Line("DRY-100-LH", 1, 80m), Line("DRY-200-FS", 1, 20m)], hasDocument: true)).Created!.Summary;
        Assert.Equal(("BILL-0001", BillStatus.ToApprove, 100m), (bill.Number, bill.Status, bill.Amount));
        Assert.Contains("still to approve", (await bills.CommitPayRunAsync([bill])).Refusal);

        // ApproveAsync returns null on success and a refusal string otherwise, as the second
        // approval below shows.
        Assert.Null(await bills.ApproveAsync(bill));
        var entry = Assert.Single(await books.Book.JournalBySourceAsync(DocumentPosting.BillsSource, bill.Number));
        Assert.True(entry.IsBalanced);
        // Approval posts debits of 80 and 20 to expense accounts 5-1000 and 5-2000 against a 100
        // credit to payables 2-2000.
        Assert.Equal([("5-1000", 80m), ("5-2000", 20m), ("2-2000", -100m)], entry.Postings.Select(p => (p.AccountCode, p.Amount)));
        var approved = Assert.Single(await bills.RosterAsync(BillStatus.Approved, ""));
        Assert.EndsWith("already approved.", await bills.ApproveAsync(approved));

        // Committing the pay run moves the bill to Scheduled, and it is still listed among the
        // vendor's open approved bills for payment.
        Assert.Equal("PR-0001", (await bills.CommitPayRunAsync([approved])).Number);
        Assert.Equal(BillStatus.Scheduled, (await books.Book.BillAsync(bill.Number)).Summary.Status);
        var open = Assert.Single(await books.Store.OpenApprovedBillsAsync(vendor.Id));
        // A payment of 100 from 1-1100 gives each open bill line an allocation of its full amount,
        // so the bill becomes Paid.
        var payment = new Payment("PAY-1", vendor.Id, 100m, "1-1100", Today,
            [.. open.Lines.Select(l => new Allocation("PAY-1-" + l.Id, "PAY-1", SettlementKind.Payment, bill.Number, l.Id, l.Amount, Today))]);
        Assert.True((await new SettlementService(books.Store, books.Book).SendAsync(payment, [open])).Posted);
        Assert.Equal(BillStatus.Paid, (await books.Book.BillAsync(bill.Number)).Summary.Status);
    }

    /// <summary>
    /// Pay run numbers stay taken even when a run fails.
    /// </summary>
    [Fact]
    public async Task A_pay_run_that_cannot_claim_every_bill_leaves_the_others_free_for_the_next_run()
    {
        using var books = await OpenAsync(mongo);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        var bills = new BillService(books.Book);
        var first = await books.ApprovedBillAsync(vendor.Id, Line("DRY-100-LH", 1, 80m));
        var second = await books.ApprovedBillAsync(vendor.Id, Line("DRY-100-LH", 1, 20m));
        Assert.Equal("PR-0001", (await bills.CommitPayRunAsync([second])).Number);
        // The second bill already belongs to PR-0001, so a run claiming both throws, and the first
        // bill must stay free for the next run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bills.CommitPayRunAsync([first, second]));
        // The failed attempt used up PR-0002, so the next committed run is PR-0003.
        Assert.Equal("PR-0003", (await bills.CommitPayRunAsync([first])).Number);
    }

    /// <summary>
    /// Recording a full payment on a voided invoice must not move it to Paid; the returned summary
    /// keeps Void.
    /// </summary>
    [Fact]
    public async Task A_payment_recorded_against_a_void_invoice_leaves_it_void()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var number = (await books.SentInvoiceAsync(customer.Id, Line("DRY-100-LH", 1, 300m))).Summary.Number;
        var invoices = books.Get<InvoiceService>();
        await invoices.VoidAsync(number);
        Assert.Equal(InvoiceStatus.Void, (await invoices.RecordPaymentAsync(number, 300m)).Summary.Status);
    }

    /// <summary>
    /// A party that is both customer and vendor owes 300 on an invoice and is owed 100 on a bill,
    /// so the offsettable amount is the smaller one, 100.
    /// </summary>
    [Fact]
    public async Task An_offset_nets_a_partners_invoice_against_its_bill_through_the_contra_account()
    {
        using var books = await OpenAsync(mongo);
        var partner = await books.PartyAsync("Port Partners", PartyRoleKind.Customer, PartyRoleKind.Vendor);
        var invoice = (await books.SentInvoiceAsync(partner.Id, Line("DRY-100-LH", 1, 300m))).Summary.Number;
        var bill = (await books.ApprovedBillAsync(partner.Id, Line("DRY-100-LH", 1, 100m))).Number;
        var settlement = new SettlementService(books.Store, books.Book);
        var pair = Assert.Single(await settlement.OffsettableRosterAsync(""));
        Assert.Equal((300m, 100m, 100m), (pair.Receivable, pair.Payable, pair.Offsettable));

        var invoices = await books.Store.OpenInvoicesAsync(partner.Id);
        var bills = await books.Store.OpenApprovedBillsAsync(partner.Id);
        // Builds an allocation of offset OFF-1 against the first line of a document.
        Allocation Cut(string id, SettleableDocument document, decimal amount) =>
            new(id, "OFF-1", SettlementKind.Offset, document.Id, document.Lines[0].Id, amount, Today);
        // Funding 150 from the invoice against 100 applied to the bill leaves 50 unapplied, and
        // the offset is refused.
        var offset = new Offset("OFF-1", partner.Id, Today, [Cut("OFF-1-f", invoices[0], 150m)], [Cut("OFF-1-a", bills[0], 100m)]);
        Assert.Contains("unapplied", (await settlement.OffsetAsync(offset, invoices, bills)).Refusal);

        // With both sides at 100 the offset posts, journaled under the Offsets source.
        Assert.True((await settlement.OffsetAsync(offset with { Funding = [Cut("OFF-1-f", invoices[0], 100m)] }, invoices, bills)).Posted);
        var contra = Assert.Single(await books.Book.JournalBySourceAsync("Offsets", "OFF-1"));
        Assert.True(contra.IsBalanced);
        // Payables 2-2000 and receivables 1-1200 each move against the contra account 1-1250, and
        // the postings are listed in this order.
        Assert.Equal(["2-2000", "1-1250", "1-1250", "1-1200"], contra.Postings.Select(p => p.AccountCode));
        // 300 − 100 leaves 200 owed on the invoice, while the 100 bill is fully paid.
        Assert.Equal(200m, (await books.Book.InvoiceAsync(invoice)).Summary.Outstanding);
        Assert.Equal(BillStatus.Paid, (await books.Book.BillAsync(bill)).Summary.Status);
    }

    /// <summary>An invoice of 300 sent, a bill of 100 approved, a bill of 40 waiting — this month.</summary>
    private async Task<Books> TradedAsync()
    {
        // The caller owns and disposes the returned books.
        var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        await books.SentInvoiceAsync(customer.Id, Line("DRY-100-LH", 1, 300m));
        await books.ApprovedBillAsync(vendor.Id, Line("DRY-100-LH", 1, 100m));
        // This bill is created but not approved, so it posts nothing and stays ToApprove; in a
        // fresh database it is BILL-0002.
        await new BillService(books.Book).CreateAsync(vendor.Id, Today, [Line("DRY-200-FS", 1, 40m)], hasDocument: true);
        return books;
    }

    /// <summary>
    /// Runs the profit and loss and the trial balance on an accrual basis for the current month's
    /// period over the traded books.
    /// </summary>
    [Fact]
    public async Task Reports_give_net_income_for_the_period_and_a_trial_balance_whose_debits_meet_its_credits()
    {
        using var books = await TradedAsync();
        var reports = new ReportService(books.Book);
        var period = AccountingPeriod.For(Today).Label;

        var pl = await reports.RunAsync(ReportStatement.ProfitAndLoss, period, ReportBasis.Accrual, false);
        // Only the sent invoice and the approved bill posted, giving revenue 300 and expense 100;
        // the waiting 40 bill is absent.
        Assert.Equal([("4-1000", 300m), ("5-1000", 100m)], pl.Lines.Where(l => l.IsDrillable).Select(l => (l.AccountCode!, l.Amount)));
        // Net income is 300 − 100 = 200.
        Assert.Equal(200m, pl.Lines.Single(l => l.Label == "Net income").Amount);

        var trial = await reports.RunAsync(ReportStatement.TrialBalance, period, ReportBasis.Accrual, false);
        // A total line may be signed or missing, so each one is read as an absolute value, and as
        // 0 when it is absent.
        decimal Total(string label) => Math.Abs(trial.Lines.SingleOrDefault(l => l.Label == "Total " + label)?.Amount ?? 0m);
        Assert.Equal(["1-1200", "2-2000", "4-1000", "5-1000"], trial.Lines.Where(l => l.IsDrillable).Select(l => l.AccountCode));
        // Assets of 300 in 1-1200 plus expenses of 100 in 5-1000 make 400 of debits, matched by
        // liabilities of 100 plus income of 300.
        Assert.Equal(400m, Total("assets") + Total("expenses"));
        Assert.Equal(Total("assets") + Total("expenses"), Total("liabilities") + Total("equity") + Total("income"));
        // The trial balance offers no comparative column even when a prior period exists.
        Assert.False(ReportService.ComparativeState(ReportStatement.TrialBalance, hasPriorPeriod: true).ComparativeAvailable);
    }

    /// <summary>
    /// Loads the dashboard snapshot for Today over the traded books: no cash has moved, receivable
    /// is 300 and payable 100.
    /// </summary>
    [Fact]
    public async Task The_dashboard_reads_balances_net_income_attention_cash_and_activity()
    {
        using var books = await TradedAsync();
        var snapshot = await new DashboardService(books.Book).LoadAsync(Today, AccountingPeriod.For(Today));
        Assert.Equal((0m, 300m, 100m), (snapshot.Balances.CashOnHand, snapshot.Balances.Receivable, snapshot.Balances.Payable));
        Assert.Equal(200m, snapshot.ProfitAndLoss.NetIncome);
        Assert.Empty(snapshot.Unbalanced);
        var waiting = Assert.Single(snapshot.Attention);
        // The only item needing attention is the unapproved 40 bill, targeted at BILL-0002 on the
        // Bills page.
        Assert.Equal((AttentionKind.BillToApprove, new AccountingModuleTarget("Bills", "BILL-0002")), (waiting.Kind, waiting.Target));
        Assert.Equal(DashboardService.CashflowMonths, snapshot.Cashflow.Count);
        // Activity comes from both modules that posted, and is sorted here so the snapshot's order
        // does not matter.
        Assert.Equal(["Bills", "Invoices"], snapshot.Activity.Select(a => a.Source.Module).Order());
    }

    /// <summary>
    /// Calls the module's agent tools the way a chat client would, through AIFunction wrappers.
    /// </summary>
    [Fact]
    public async Task The_agent_tools_answer_from_the_books_and_record_a_payment()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        await books.SentInvoiceAsync(customer.Id, Line("DRY-100-LH", 1, 200m), Line("DRY-200-FS", 1, 100m));
        var source = Assert.Single(books.Services.GetServices<IAgentToolSource>());
        Assert.Equal("accounting", source.ModuleId);
        // Wraps a tool's delegate as an AIFunction, invokes it with named arguments and returns
        // the result as text.
        async Task<string> Call(string name, params (string Name, object? Value)[] args)
        {
            var tool = source.Tools.Single(t => t.Name == name);
            var function = AIFunctionFactory.Create(tool.Implementation, tool.Name, tool.Description);
            return (await function.InvokeAsync(new AIFunctionArguments(args.ToDictionary(a => a.Name, a => a.Value))))!.ToString()!;
        }

        // read_invoice formats a header, the issue and due dates, and one line per charge with its
        // label.
        Assert.Equal("INV-0001  Harbor Foods  300.00  outstanding 300.00  Sent\n" +
                     $"Issued {Today:yyyy-MM-dd} · due {Today.AddDays(30):yyyy-MM-dd}\n  Line haul  200.00\n  Fuel surcharge  100.00",
            await Call("read_invoice", ("number", "INV-0001")));
        // Paying 250 of 300 leaves 50 outstanding and keeps the status at Sent.
        Assert.Equal("Recorded 250.00 against INV-0001 — now Sent, outstanding 50.00.",
            await Call("record_invoice_payment", ("number", "INV-0001"), ("amount", 250m)));
        Assert.Contains("Outstanding 50.00", await Call("invoice_totals"));
        // An unknown statement name is answered with a message that lists the valid ones.
        Assert.StartsWith("Unknown statement 'cashflow'. One of: profitandloss",
            await Call("run_accounting_report", ("statement", "cashflow"), ("period", ""), ("basis", "")));
    }

    /// <summary>
    /// Adds the drayage bridge at composition and uses its organization registrar and invoice
    /// raiser.
    /// </summary>
    [Fact]
    public async Task Drayage_registers_vendors_and_raises_draft_invoices_in_accounting()
    {
        using var books = await OpenAsync(mongo, services => DrayageAccountingRegistration.AddDrayageAccounting(services));
        var registrar = books.Get<IOrganizationRegistrar>();
        // The surrounding spaces are trimmed on create, as the assertion below expects.
        var carrier = await registrar.CreateAsync(" Bay Drayage ");
        var enabled = await registrar.EnableVendorAsync(carrier.Id);
        Assert.Null(enabled.Refusal);
        Assert.Equal(("Bay Drayage", OrganizationRole.Vendor), (enabled.Organization!.Name, Assert.Single(enabled.Organization.Roles)));

        var raiser = books.Get<IInvoiceRaiser>();
        InvoiceLineRequest[] lines = [new("DRY-100-LH", "Line haul OAK–LGB", 1, 450m)];
        // Raising an invoice for a vendor-only organization is refused; raising one for the
        // customer yields a draft INV-0001 of 450.
        Assert.Contains("is not a customer", (await raiser.RaiseAsync(carrier.Id, Today, lines)).Refusal);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var raised = await raiser.RaiseAsync(customer.Id, Today, lines);
        var invoice = (await books.Book.InvoiceAsync(raised.InvoiceId)).Summary;
        Assert.Equal(("INV-0001", InvoiceStatus.Draft, 450m), (invoice.Number, invoice.Status, invoice.Amount));
    }

    /// <summary>
    /// Loads the hosted module on a dedicated thread, opens Invoices from the rail and clicks the
    /// first grid row.
    /// </summary>
    [Fact]
    public void The_hosted_module_loads_and_its_invoices_page_shows_and_opens_the_stored_invoice() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        // The dispatcher is captured when the services are composed, so the test can drain frames
        // itself.
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        await books.SentInvoiceAsync(customer.Id, Line("DRY-100-LH", 1, 300m));
        // Exactly one hosted module is registered, and it is the same instance the container
        // resolves directly.
        var module = Assert.IsType<AccountingHostedModule>(Assert.Single(books.Services.GetServices<IHostedModule>()));
        Assert.Same(module, books.Get<AccountingHostedModule>());
        // DrainUntilAsync runs queued frames while the load completes.
        await frame!.DrainUntilAsync(module.LoadAsync());

        var shell = module.Shell;
        shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = shell, Dispatcher = frame };
        // Renders every 5 ms for up to 10 seconds until background work is idle and no frames are
        // pending, then renders four more passes.
        void Settle()
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(5))
            {
                SceneDriver.Render(scene, 1280, 800);
                if (module.App.Work.IsIdle && frame.PendingCount == 0) break;
            }
            SceneDriver.Render(scene, 1280, 800, passes: 4);
        }
        Settle();
        // The rail's children sit one index past its items, so the Invoices row is child 1 + its
        // item index.
        SceneDriver.Click(scene, shell.Nav.Children[1 + shell.Nav.Items.FindIndex(i => i.Text == "Invoices")]);
        Settle();
        var page = module.App.Invoices;
        Assert.Same(page, shell.CurrentPage);

        var grid = page.Grid;
        // 200 px into the grid and half a row below the header lands on the first row.
        SceneDriver.Click(scene, grid.Bounds.Left + 200, grid.Bounds.Top + grid.HeaderHeight + grid.RowHeight / 2);
        Settle();
        Assert.Equal(("INV-0001", "Harbor Foods", 300m), (page.Selected?.Number, page.Selected?.CustomerLabel, page.Selected?.Outstanding));
        // The selected invoice, sent with 300 outstanding, offers Record payment.
        Assert.True(page.ShowsRecordPayment);
        // No error notice reached the host during the load, the navigation or the selection.
        Assert.DoesNotContain(books.Host.Seen, n => n.Severity == AccountingNoticeSeverity.Error);
        // The delegate has to return a value; 0 carries no meaning here.
        return 0;
    });

    /// <summary>
    /// The invoice is created after the module has loaded, so the list has to come from reading the
    /// store when the page is chosen.
    /// </summary>
    [Fact]
    public void A_page_chosen_on_the_rail_shows_what_was_stored_after_the_module_loaded() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var module = books.Get<AccountingHostedModule>();
        await frame!.DrainUntilAsync(module.LoadAsync());
        await books.Get<InvoiceService>().CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 1416.50m)]);

        module.Shell.SelectDestination("Invoices");
        // Waits for the module's work while draining frames before reading the grid.
        await frame.DrainUntilAsync(module.App.Work.WhenIdleAsync());
        var invoice = Assert.IsType<InvoiceSummary>(Assert.Single(module.App.Invoices.Grid.Items));
        Assert.Equal(("INV-0001", 1416.50m), (invoice.Number, invoice.Amount));
        return 0;
    });

    /// <summary>
    /// Approves two bills one row at a time, presses the header of the tick column, then commits
    /// with the primary button.
    /// </summary>
    [Fact]
    public void Bills_approved_on_the_bills_page_go_straight_into_one_pay_run_and_show_as_scheduled() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        foreach (var amount in new[] { 210m, 330.75m })
            await new BillService(books.Book).CreateAsync(vendor.Id, Today.AddDays(14), [Line("DRY-310-CH", 1, amount)], hasDocument: true);
        var screen = await Screen.OpenAsync(books, frame!, "Bills");
        var page = screen.Module.App.Bills;
        // Each approval settles before the next row is picked.
        for (var row = 0; row < 2; row++)
        {
            screen.Row(page.Grid, row);
            screen.Action(page.Frame, BillsPage.ApproveCommand);
        }
        // The header cell of the tick column sits past the side pad; the primary button pressed
        // next commits the pay run.
        screen.Click(page.Grid.Bounds.Left + DataGrid.SidePad + DataGrid.TickColumnWidth / 2, page.Grid.Bounds.Top + page.Grid.HeaderHeight / 2);
        screen.Click(page.Frame.PrimaryButton!);

        Assert.Null(page.LastPayRun!.Refusal);
        // Both the grid and the store must show Scheduled, so the page's list must reflect the
        // commit.
        Assert.All(page.Grid.Items, bill => Assert.Equal(BillStatus.Scheduled, ((BillSummary)bill).Status));
        Assert.All(await new BillService(books.Book).RosterAsync(null, ""), bill => Assert.Equal(BillStatus.Scheduled, bill.Status));
        return 0;
    });

    /// <summary>
    /// Renames an organization and enables its vendor role, then archives it, checking the list and
    /// the reopened editor.
    /// </summary>
    [Fact]
    public void An_organization_saved_or_archived_shows_at_once_and_edits_again_from_what_was_stored() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var screen = await Screen.OpenAsync(books, frame!, "Organizations");
        var (page, editor) = (screen.Module.App.Organizations, screen.Module.App.OrganizationEditor);
        screen.Row(page.Grid, 0);
        screen.Action(page.Frame, OrganizationsPage.EditCommand);
        editor.Name.Text = "Harbor Foods Ltd";
        screen.Click(editor.EnableVendor);
        screen.Click(editor.Save);

        var listed = Assert.IsType<Organization>(Assert.Single(page.Grid.Items));
        Assert.Equal(("Harbor Foods Ltd", true), (listed.Name, listed.Roles.Any(r => r.Kind == PartyRoleKind.Vendor)));
        screen.Row(page.Grid, 0);
        screen.Action(page.Frame, OrganizationsPage.EditCommand);
        // Reopened, the editor shows the stored name and no longer offers enabling the vendor
        // role, which is now set.
        Assert.Equal(("Harbor Foods Ltd", false), (editor.Name.Text, editor.EnableVendor.IsEnabled));
        screen.Click(editor.Cancel);
        // Archive acts on the row still selected; it stays listed, now Inactive.
        screen.Action(page.Frame, OrganizationsPage.ArchiveCommand);
        Assert.Equal(PartyStatus.Inactive, Assert.IsType<Organization>(Assert.Single(page.Grid.Items)).Status);
        return 0;
    });

    /// <summary>
    /// An editor opened on stored data is not dirty; changing the customer role's status makes it
    /// dirty, and Save stores Inactive.
    /// </summary>
    [Fact]
    public void An_organization_opened_untouched_has_nothing_to_discard_and_its_customer_role_set_inactive_is_saved_so() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var party = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var screen = await Screen.OpenAsync(books, frame!, "Organizations");
        var (page, editor) = (screen.Module.App.Organizations, screen.Module.App.OrganizationEditor);
        screen.Row(page.Grid, 0);
        screen.Action(page.Frame, OrganizationsPage.EditCommand);
        Assert.Equal(("Harbor Foods", false), (editor.Name.Text, editor.IsDirty));
        // Segment 1 of the customer status control is pressed at its centre as the inactive
        // choice.
        var inactive = editor.CustomerStatus.SegmentRect(1);
        screen.Click(inactive.MidX, inactive.MidY);
        Assert.True(editor.IsDirty);
        screen.Click(editor.Save);

        var stored = (await books.Get<OrganizationService>().OpenAsync(party.Id))!;
        Assert.Equal(PartyStatus.Inactive, Assert.Single(stored.Roles, r => r.Kind == PartyRoleKind.Customer).Status);
        return 0;
    });

    /// <summary>
    /// Sends each of two drafts from the page, then pays the first and voids the second, checking
    /// the listed status after each action.
    /// </summary>
    [Fact]
    public void An_invoice_sent_paid_or_voided_from_its_detail_shows_its_new_status_in_the_list() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        // Gives the customer a primary accounts-payable contact with an email address before the
        // page sends invoices.
        var link = new ContactLink(customer.Id, customer.Name, "Accounts payable", IsPrimary: true);
        await books.Get<ContactService>().SaveAsync(new Contact("", "Ana Ruiz", "ana@harbor.test", ""), [link]);
        await books.Get<InvoiceService>().CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 300m)]);
        await books.Get<InvoiceService>().CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 120m)]);
        var screen = await Screen.OpenAsync(books, frame!, "Invoices");
        var page = screen.Module.App.Invoices;
        InvoiceStatus Status(string number) => page.Grid.Items.Cast<InvoiceSummary>().Single(i => i.Number == number).Status;
        foreach (var (number, then, becomes) in new[] { ("INV-0001", InvoicesPage.RecordPaymentCommand, InvoiceStatus.Paid), ("INV-0002", InvoicesPage.VoidCommand, InvoiceStatus.Void) })
        {
            // Picks the row by looking the number up in the grid's current order rather than
            // assuming its position.
            screen.Row(page.Grid, page.Grid.Items.Cast<InvoiceSummary>().ToList().FindIndex(i => i.Number == number));
            screen.Action(page.Frame, InvoicesPage.SendCommand);
            Assert.Equal(InvoiceStatus.Sent, Status(number));
            screen.Action(page.Frame, then);
            Assert.Equal(becomes, Status(number));
        }
        return 0;
    });

    /// <summary>
    /// A draft created after the page opened must appear once the Invoices row already shown is
    /// pressed again.
    /// </summary>
    [Fact]
    public void Pressing_the_rail_row_already_shown_reads_its_list_again() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var books = await OpenAsync(mongo, services => frame = FrameDispatcherRegistration.AddFrameDispatcher(services));
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var screen = await Screen.OpenAsync(books, frame!, "Invoices");
        await books.Get<InvoiceService>().CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 1416.50m)]);

        screen.Click(screen.Module.Shell.Nav.Children[1 + screen.Module.Shell.Nav.Items.FindIndex(i => i.Text == "Invoices")]);
        Assert.Equal("INV-0001", Assert.IsType<InvoiceSummary>(Assert.Single(screen.Module.App.Invoices.Grid.Items)).Number);
        return 0;
    });

    /// <summary>
    /// Laying out the shell must stretch its current page to the frame's right and bottom edges, at
    /// both frame sizes.
    /// </summary>
    [Fact]
    public async Task The_shell_fills_its_page_to_the_frame_in_the_layout_that_sizes_it_and_again_after_a_resize()
    {
        using var books = await OpenAsync(mongo);
        var module = books.Get<AccountingHostedModule>();
        await module.LoadAsync();
        foreach (var frame in new[] { SKRect.Create(0, 0, 1280, 800), SKRect.Create(0, 0, 1000, 600) })
        {
            module.Shell.Bounds = frame;
            // Layout runs after each change of bounds, and the page's edges are checked against
            // the new frame.
            module.Shell.Layout();
            var page = module.Shell.CurrentPage!.Bounds;
            Assert.Equal((frame.Right, frame.Bottom), (page.Right, page.Bottom));
        }
    }

    /// <summary>The loaded module on a 1280×800 scene, shown on one rail page by a press of its row; each press settles.</summary>
    private sealed class Screen(AccountingHostedModule module, FrameDispatcher frame)
    {
        public AccountingHostedModule Module { get; } = module;
        /// <summary>
        /// One scene over the module's shell, shared by every click and render of this screen,
        /// driven by the dispatcher captured at composition.
        /// </summary>
        private readonly UiScene _scene = new() { Root = module.Shell, Dispatcher = frame };

        /// <summary>
        /// Loads the module while draining frames, sizes the shell to 1280×800, settles and presses
        /// the named rail row, so the returned screen is already settled on that page.
        /// </summary>
        public static async Task<Screen> OpenAsync(Books books, FrameDispatcher frame, string page)
        {
            var module = books.Get<AccountingHostedModule>();
            await frame.DrainUntilAsync(module.LoadAsync());
            module.Shell.Bounds = SKRect.Create(0, 0, 1280, 800);
            var screen = new Screen(module, frame);
            screen.Settle();
            screen.Click(module.Shell.Nav.Children[1 + module.Shell.Nav.Items.FindIndex(i => i.Text == page)]);
            return screen;
        }

        /// <summary>
        /// Presses an element at the centre of its bounds.
        /// </summary>
        public void Click(UiElement element) => Click(element.Bounds.MidX, element.Bounds.MidY);

        /// <summary>
        /// Each click settles before returning, so callers can assert right after it.
        /// </summary>
        public void Click(float x, float y)
        {
            SceneDriver.Click(_scene, x, y);
            Settle();
        }

        /// <summary>
        /// Row r is pressed at header plus (r + 0.5) row heights, 200 px in from the left; row 1,
        /// for example, lands at header + 1.5 rows.
        /// </summary>
        public void Row(DataGrid grid, int row) =>
            Click(grid.Bounds.Left + 200, grid.Bounds.Top + grid.HeaderHeight + grid.RowHeight * (row + 0.5f));

        /// <summary>
        /// Finds the named command among the blade's primary items and presses the child at the
        /// same index.
        /// </summary>
        public void Action(MainViewFrame frame, string name) =>
            Click(frame.BladeActions!.Children[frame.BladeActions.PrimaryItems.FindIndex(i => i.Name == name)]);

        /// <summary>
        /// The same settle loop as the first page test: render, stop once work is idle and no
        /// frames are pending or after 10 seconds, then four final passes.
        /// </summary>
        private void Settle()
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(5))
            {
                SceneDriver.Render(_scene, 1280, 800);
                if (Module.App.Work.IsIdle && frame.PendingCount == 0) break;
            }
            SceneDriver.Render(_scene, 1280, 800, passes: 4);
        }
    }
}
