/*
 * Composes and boots the accounting module over a new MongoDB database for each test. Test doubles
 * take the host's place: a notice recorder, a navigator that selects shell destinations directly,
 * and a delivery that accepts and records every invoice. OpenAsync registers the module, its
 * services, storage, delivery and agent tools, then applies the test's own registrations last,
 * builds the provider and runs every module boot before it returns. Tests resolve services through
 * Get, and disposing the Books disposes the provider. Helpers build charge-coded lines, parties
 * with roles, sent invoices and approved bills.
 */
using Ixrito.Accounting;
using Ixrito.Accounting.Agents;
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Storage;
using Ixrito.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex.Tests.Accounting;

/// <summary>
/// The accounting module composed as 001's DrayageModules.Accounting composes it, over a database of its own on the
/// MongoDB stand-in, and booted. In the host's place: a notice recorder for DrayageHostServices, a rail navigator for
/// 001's AccountingShellNavigator, and an accepting delivery for 022's invoice delivery over communications.
/// </summary>
internal sealed class Books : IDisposable
{
    public const string Seed = "freight-standard";

    public readonly Notices Host = new();
    public readonly AcceptingDelivery Delivery = new();
    /// <summary>
    /// Each Books gets a new database name, so tests never share stored data.
    /// </summary>
    public string Database { get; } = MongoFixture.NewDatabase("acct");
    /// <summary>
    /// Assigned only by OpenAsync; until then it holds null.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;
    public IReadOnlyList<ModuleSeed> Seeded { get; private set; } = [];

    public IBook Book => Get<IBook>();
    public ISettlementStore Store => Get<ISettlementStore>();
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The book's day: MongoBook dates its reads in UTC.</summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    public static async Task<Books> OpenAsync(MongoFixture mongo, Action<IServiceCollection>? alsoRegister = null)
    {
        var books = new Books();
        var services = new ServiceCollection();
        services.AddSingleton<IAccountingHostServices>(books.Host);
        // The factory receives the shell when it is called, so each shell gets its own navigator.
        services.AddSingleton<Func<AccountingShell, IAccountingNavigator>>(_ => shell => new RailNavigator(shell));
        AccountingModuleRegistration.AddAccountingModule(services);
        AccountingServiceRegistration.AddAccountingServices(services);
        AccountingStorageRegistration.AddAccountingStorage(services, mongo.ConnectionString, books.Database, Seed);
        services.AddSingleton<IInvoiceDelivery>(books.Delivery);
        AccountingAgentToolRegistration.AddAccountingAgentTools(services);
        // Runs after the standard registrations, so a test that registers the same service type
        // wins when a single instance is resolved.
        alsoRegister?.Invoke(services);
        books.Services = services.BuildServiceProvider();
        // Boot finishes before OpenAsync returns, so seeded data is in place when the test starts;
        // the seeds it reports are kept in Seeded.
        books.Seeded = await ModuleBoot.RunAsync(books.Services.GetServices<IModuleBoot>(), null);
        return books;
    }

    /// <summary>
    /// The id and description are left empty; only the charge code, quantity and price are set.
    /// </summary>
    public static DocumentLine Line(string chargeCode, decimal quantity, decimal price) =>
        new("", "", quantity, price) { ChargeCodeId = chargeCode };

    /// <summary>A new active organization holding the given roles (Net 30 terms).</summary>
    public async Task<Organization> PartyAsync(string name, params PartyRoleKind[] roles)
    {
        var organization = new Organization("", name, PartyStatus.Active);
        // EnableRole returns the updated organization, which is fed back in so each role is added
        // to the ones before it.
        foreach (var kind in roles) organization = OrganizationService.EnableRole(organization, kind);
        // The saved organization is returned, and tests use its Id to refer to the party.
        return await Get<OrganizationService>().SaveAsync(organization);
    }

    public async Task<InvoiceDetail> SentInvoiceAsync(string customerId, params DocumentLine[] lines)
    {
        var draft = await Get<InvoiceService>().CreateDraftAsync(customerId, Today, lines);
        // An explicit address is passed, so the invoice can be sent without any contact on file.
        return (await Get<InvoiceService>().SendAsync(draft.Created!.Summary.Number, "ap@customer.test")).Invoice;
    }

    public async Task<BillSummary> ApprovedBillAsync(string vendorId, params DocumentLine[] lines)
    {
        var bills = new BillService(Book);
        // Dated 14 days ahead and marked as having its document, so approval is not refused for a
        // missing document.
        var bill = (await bills.CreateAsync(vendorId, Today.AddDays(14), lines, hasDocument: true)).Created!.Summary;
        Assert.Null(await bills.ApproveAsync(bill));
        // ApproveAsync returns only a refusal, null on success, so the approved status is set on a
        // local copy.
        return bill with { Status = BillStatus.Approved };
    }

    /// <summary>
    /// The null-conditional call covers a Books whose provider was never built because OpenAsync
    /// failed first.
    /// </summary>
    public void Dispose() => Services?.Dispose();
}

internal sealed class Notices : IAccountingHostServices
{
    public readonly List<(string Message, AccountingNoticeSeverity Severity)> Seen = [];
    /// <summary>
    /// The lock keeps Notify calls made from several threads from corrupting the list.
    /// </summary>
    public void Notify(string message, AccountingNoticeSeverity severity = AccountingNoticeSeverity.Info) { lock (Seen) Seen.Add((message, severity)); }
    /// <summary>
    /// Every confirmation is answered yes.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string body, string confirmLabel, CancellationToken ct = default) => Task.FromResult(true);
    public void SetStatus(string text) { }
}

internal sealed class AcceptingDelivery : IInvoiceDelivery
{
    public readonly List<(string Number, string To)> Sent = [];

    public Task<DeliveryOutcome> SendAsync(InvoiceDetail invoice, string toAddress, CancellationToken ct = default)
    {
        Sent.Add((invoice.Summary.Number, toAddress));
        // Every send succeeds, and the message id counts up from one: the first send gets
        // "message-1".
        return Task.FromResult(DeliveryOutcome.Sent($"message-{Sent.Count}"));
    }
}

internal sealed class RailNavigator(AccountingShell shell) : IAccountingNavigator
{
    /// <summary>
    /// Goes to the destination when the shell can select the module by its name, and otherwise
    /// refuses with a message naming the module.
    /// </summary>
    public Task<NavigationOutcome> RequestAsync(AccountingDestination destination, CancellationToken ct = default) =>
        Task.FromResult(shell.SelectDestination(destination.Module.ToString())
            ? NavigationOutcome.Went() : NavigationOutcome.Refused($"No {destination.Module}."));
}
