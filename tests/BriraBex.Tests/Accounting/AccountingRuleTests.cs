/*
 * Tests the rules the accounting services keep. Refused drafts, sends and bills come back with
 * exact messages and leave the book unchanged. Journal entries must balance and are filed under an
 * English "MMM yyyy" period whatever the current culture. Enum aliases print and are stored under
 * their canonical names. Each test opens its own booted book on a new database through
 * Books.OpenAsync and disposes it when done. Tests in the "process environment" collection do not
 * run in parallel with each other, which matters here because some tests change
 * CultureInfo.CurrentCulture or environment variables, and both are process-wide.
 */
using System.Globalization;
using BriraBex.Tests.Start;
using Ixrito.Accounting;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Drayage;
using Ixrito.Markup;
using MongoDB.Bson;
using MongoDB.Driver;
using static BriraBex.Tests.Accounting.Books;

namespace BriraBex.Tests.Accounting;

/// <summary>The rules the accounting jobs rest on: refusals, balance, the period label, the stored enum names.</summary>
[Collection("process environment")]
public sealed class AccountingRuleTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Every refusal is checked against the same book, and the final assertion shows that none of
    /// the refused drafts left an invoice behind.
    /// </summary>
    [Fact]
    public async Task An_invalid_draft_invoice_is_refused_and_nothing_is_stored()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        // The code is retired before any draft is made, so a later draft that uses it meets the
        // retired-code refusal rather than the unknown-code one.
        await books.Get<ChargeCodeService>().RetireAsync("DRY-300-PD");
        // Returns only the refusal text, which is null when the draft was accepted; the due date
        // stays null unless a call passes one.
        async Task<string?> Refusal(string organization, DocumentLine[] lines, DateOnly? due = null) =>
            (await books.Get<InvoiceService>().CreateDraftAsync(organization, Today, lines, due)).Refusal;

        Assert.Equal("A document needs at least one line.", await Refusal(customer.Id, []));
        // A line with no charge code still has its quantity and price checked, and the message
        // names the line by its one-based position and its description.
        Assert.StartsWith("Line 1, Haul: the quantity must be more than zero", await Refusal(customer.Id, [new("", "Haul", 0, 10m)]));
        Assert.StartsWith("Line 1, Haul: the price cannot be negative", await Refusal(customer.Id, [new("", "Haul", 1, -10m)]));
        Assert.Equal("Line 2: there is no charge code DRY-999.", await Refusal(customer.Id, [Line("DRY-100-LH", 1, 1m), Line("DRY-999", 1, 1m)]));
        Assert.Equal("Line 1: DRY-300-PD is retired and raises nothing new.", await Refusal(customer.Id, [Line("DRY-300-PD", 1, 1m)]));
        // The organization's roles are checked as well, so a party that holds only the vendor role
        // cannot be invoiced.
        Assert.StartsWith("Dray Carriers is not a customer", await Refusal(vendor.Id, [Line("DRY-100-LH", 1, 1m)]));
        Assert.StartsWith("An invoice cannot fall due", await Refusal(customer.Id, [Line("DRY-100-LH", 1, 1m)], Today.AddDays(-1)));
        Assert.Empty(await books.Book.InvoicesAsync());
    }

    /// <summary>
    /// Covers three things: where a send goes when no address is given, that an uncoded line blocks
    /// sending, and that only drafts can be deleted.
    /// </summary>
    [Fact]
    public async Task Sending_goes_to_the_primary_contact_and_is_refused_without_one_or_without_a_charge_code()
    {
        using var books = await OpenAsync(mongo);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        var invoices = books.Get<InvoiceService>();
        var coded = (await invoices.CreateDraftAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 300m)])).Created!.Summary.Number;
        var free = (await invoices.CreateDraftAsync(customer.Id, Today, [new("", "Handling", 1, 10m)])).Created!.Summary.Number;

        // No address is passed and the customer has no primary contact yet, so the send is not
        // accepted, the invoice stays a draft, and a Delivery record with Accepted false comes
        // back.
        var nobody = await invoices.SendAsync(coded);
        Assert.Contains("has no address to send to", nobody.Outcome.Detail);
        Assert.Equal((InvoiceStatus.Draft, false), (nobody.Invoice.Summary.Status, nobody.Invoice.Delivery!.Accepted));
        // Even with an explicit address, the uncoded line is refused before anything reaches the
        // delivery.
        Assert.StartsWith("Line 1, Handling: give it a charge code", (await invoices.SendAsync(free, "ap@harbor.test")).Outcome.Detail);
        // AcceptingDelivery records every call it gets, so an empty list proves that neither
        // refused send reached it.
        Assert.Empty(books.Delivery.Sent);
        // DeleteAsync returns null on success, so this shows the uncoded draft could still be
        // deleted.
        Assert.Null(await invoices.DeleteAsync(free));

        // Linking the new contact to the customer as primary gives SendAsync an address to use
        // when none is passed.
        var link = new ContactLink(customer.Id, customer.Name, "Accounts payable", IsPrimary: true);
        Assert.Null((await books.Get<ContactService>().SaveAsync(new Contact("", "Ana Ruiz", "ana@harbor.test", ""), [link])).Refusal);
        Assert.True((await invoices.SendAsync(coded)).Outcome.Accepted);
        Assert.Equal([(coded, "ana@harbor.test")], books.Delivery.Sent);
        // After an accepted send the invoice is no longer a draft, so deletion is refused.
        Assert.Equal("Only a draft can be deleted; void it instead.", await invoices.DeleteAsync(coded));
    }

    [Fact]
    public async Task A_bill_is_approved_only_with_its_document_and_only_from_a_vendor()
    {
        using var books = await OpenAsync(mongo);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        var customer = await books.PartyAsync("Harbor Foods", PartyRoleKind.Customer);
        // The service is built directly over the book rather than taken from the container.
        var bills = new BillService(books.Book);
        Assert.StartsWith("Harbor Foods is not a vendor", (await bills.CreateAsync(customer.Id, Today, [Line("DRY-100-LH", 1, 1m)])).Refusal);

        var bill = (await bills.CreateAsync(vendor.Id, Today, [Line("DRY-100-LH", 1, 80m)])).Created!.Summary;
        // The bill was created without a document, so approval is refused; its status stays
        // ToApprove and no journal entry is posted under the bills source for its number.
        Assert.StartsWith("Attach the bill document first", await bills.ApproveAsync(bill));
        Assert.Equal(BillStatus.ToApprove, (await books.Book.BillAsync(bill.Number)).Summary.Status);
        Assert.Empty(await books.Book.JournalBySourceAsync(DocumentPosting.BillsSource, bill.Number));
        // An empty selection is refused before a pay run does anything.
        Assert.Equal("Nothing is ticked.", (await bills.CommitPayRunAsync([])).Refusal);
    }

    /// <summary>
    /// Each form built in create mode must let rows be added to its collection, so a new record can
    /// be saved with rows on its very first save.
    /// </summary>
    [Fact]
    public void A_new_record_takes_the_rows_it_is_saved_with_before_its_first_save()
    {
        Assert.True(RecordForm.Build(AccountingContracts.Form("invoices.form.json"), create: true).Collection("Lines")!.CanAdd);
        Assert.True(RecordForm.Build(DrayageContracts.Form("yard.form.json"), create: true).Collection("Blocks")!.CanAdd);
        Assert.True(RecordForm.Build(DrayageContracts.Form("shipping-lines.form.json"), create: true).Collection("Per diem")!.CanAdd);
    }

    [Fact]
    public async Task The_journal_refuses_an_unbalanced_entry_and_files_entries_under_their_MMM_yyyy_period()
    {
        using var books = await OpenAsync(mongo);
        var march = new DateOnly(2025, 3, 14);
        // The label is read under a culture whose month names differ from English and must still
        // be "Mar 2025"; the culture is restored in finally because it is process-wide.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try { Assert.Equal("Mar 2025", AccountingPeriod.For(march).Label); }
        finally { CultureInfo.CurrentCulture = culture; }

        // Two lines whose amounts must sum to zero: 500 and -450 leave 50 and are refused, while
        // 500 and -500 balance and are posted.
        JournalEntry Entry(decimal bank, decimal income) =>
            new("", march, "Cash sale", [new("1-1100", "Bank", bank), new("4-3000", "Accessorial revenue", income)]);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => books.Book.PostJournalAsync(Entry(500m, -450m)));
        Assert.Contains("out of balance", refused.Message);
        var posted = await books.Book.PostJournalAsync(Entry(500m, -500m));
        Assert.True(posted.IsManual);

        Assert.Equal(["Mar 2025"], (await books.Book.PeriodsAsync()).Select(p => p.Label));
        Assert.Equal([posted.Id], (await new JournalService(books.Book).MonthAsync("Mar 2025")).Select(e => e.Id));
        // The -500 credit on the revenue account gives 500 of net income for March; April has no
        // entries, so it gives 0.
        Assert.Equal(500m, (await books.Book.ProfitAndLossAsync(new AccountingPeriod("Mar 2025"))).NetIncome);
        Assert.Equal(0m, (await books.Book.ProfitAndLossAsync(new AccountingPeriod("Apr 2025"))).NetIncome);

        // The reversal is dated the next day, which is still March, so it cancels the entry inside
        // the same period: net income returns to 0 and no unbalanced entry remains.
        var reversal = await new JournalService(books.Book).ReverseAsync(posted, march.AddDays(1));
        Assert.Equal((posted.Id, true), (reversal.ReversalOf, reversal.IsBalanced));
        Assert.Equal(0m, (await books.Book.ProfitAndLossAsync(new AccountingPeriod("Mar 2025"))).NetIncome);
        Assert.Empty(await books.Book.UnbalancedAsync());
    }

    [Fact]
    public void A_rate_typed_with_a_decimal_point_reads_the_same_where_the_point_groups_thousands()
    {
        // Under de-DE the point groups thousands, yet "455.50" must still parse as 455.50 and not
        // 45550; the culture is restored afterwards.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.True(RateService.TryParseRate("455.50", out var rate)); Assert.Equal(455.50m, rate); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Enum_aliases_print_and_are_stored_under_their_original_names()
    {
        // Distinct removes aliases that share a value with a canonical member, and each value
        // prints under its canonical name; the alias "Pending" still parses, to ToApprove.
        Assert.Equal(["ToApprove", "Approved", "Scheduled", "Paid"], Enum.GetValues<BillStatus>().Distinct().Select(s => s.ToString()));
        Assert.Equal(BillStatus.ToApprove, Enum.Parse<BillStatus>("Pending"));
        Assert.Equal(["Asset", "Liability", "Equity", "Income", "Expense"], Enum.GetValues<AccountKind>().Distinct().Select(k => k.ToString()));
        Assert.Equal(["Invoices", "Bills", "Reports", "SampleLedgers", "ReceivePayments"],
            new[] { AccountingModuleId.RecordIncome, AccountingModuleId.RecordPayables, AccountingModuleId.IncomeAndExpenses,
                AccountingModuleId.ManageAccountsAndTax, AccountingModuleId.RecordPayments }.Select(m => m.ToString()));
        // The module ids have 16 distinct printed names once aliases are folded together.
        Assert.Equal(16, Enum.GetValues<AccountingModuleId>().Distinct().Select(m => m.ToString()).Distinct().Count());
        // Both Attention and Refused print as "Warning", so a reader of the stored or printed name
        // cannot tell them apart.
        Assert.Equal(["Warning", "Success", "Warning"],
            new[] { AccountingNoticeSeverity.Attention, AccountingNoticeSeverity.Confirmation, AccountingNoticeSeverity.Refused }.Select(s => s.ToString()));

        using var books = await OpenAsync(mongo);
        var vendor = await books.PartyAsync("Dray Carriers", PartyRoleKind.Vendor);
        // A bill is created so that its stored Status can be checked in raw BSON.
        var bill = (await new BillService(books.Book).CreateAsync(vendor.Id, Today, [Line("DRY-100-LH", 1, 1m)], BillKind.Invoice, true)).Created!;
        // The account is created with the Revenue alias, and its Kind must be stored as "Income".
        await books.Book.CreateAccountAsync(new Account("4-9000", "Other revenue", AccountKind.Revenue, "4-0000", 0m, 0, false));
        // The documents are read as raw BSON so the strings actually stored are checked, not the
        // values the driver maps back.
        var database = new MongoClient(mongo.ConnectionString).GetDatabase(books.Database);
        var stored = await database.GetCollection<BsonDocument>("bills").Find(new BsonDocument("_id", bill.Summary.Number)).SingleAsync();
        Assert.Equal("ToApprove", stored["Status"].AsString);
        var kinds = await database.GetCollection<BsonDocument>("accounts").Find(new BsonDocument()).ToListAsync();
        Assert.Equal("Income", kinds.Single(a => a["_id"] == "4-9000")["Kind"].AsString);
        // Every stored kind, seeded accounts included, is one of the five canonical names; Order
        // sorts them alphabetically for the comparison.
        Assert.Equal(["Asset", "Equity", "Expense", "Income", "Liability"], kinds.Select(a => a["Kind"].AsString).Distinct().Order());
    }

    [Fact]
    public async Task The_boot_refuses_a_ledger_other_than_the_product_environments_own()
    {
        // The product and environment are set, and both database overrides are cleared.
        // OpenAsync's own new database name then differs from the ledger this environment keeps,
        // so the boot throws.
        using var env = new EnvironmentScope().Set("IXRITO_PRODUCT", "brirabex").Set("IXRITO_ENVIRONMENT", "test")
            .Set("IXRITO_ACCOUNTING_DB", null).Set("IXRITO_DATABASE", null);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAsync(mongo));
        Assert.EndsWith("keeps its ledger in 'brirabex_test_accounting'. One ledger per environment.", refused.Message);
    }
}
