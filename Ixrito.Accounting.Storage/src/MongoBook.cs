using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The accounting books: one connection and its collections. The accounting feature
/// gets <b>its own database</b> on the shared cluster (resolved from <c>accounting</c>) so
/// deleting the feature is dropping that database. <c>EnsureIndexesAsync</c> is safe at
/// every start. The surface is split across <c>MongoBook.*.cs</c> partials — chart and
/// books, companies, documents, journal, reconciliation, pricing and permissions.
/// </summary>
public sealed partial class MongoBook : IBook
{
    /// <summary>
    /// Every collection below lives in this one database, so dropping it removes the whole
    /// feature's data and nothing outside it.
    /// </summary>
    private readonly IMongoDatabase _db;
    private readonly IMongoCollection<BookDocument> _book;
    private readonly IMongoCollection<AccountDocument> _accounts;
    private readonly IMongoCollection<OrganizationDocument> _organizations;
    private readonly IMongoCollection<ContactDocument> _contacts;
    private readonly IMongoCollection<InvoiceDocument> _invoices;
    private readonly IMongoCollection<BillDocument> _bills;
    private readonly IMongoCollection<JournalEntryDocument> _journal;
    private readonly IMongoCollection<ReconciliationDocument> _reconciliations;
    private readonly IMongoCollection<ChargeCodeDocument> _chargeCodes;
    private readonly IMongoCollection<TariffDocument> _tariffs;
    private readonly IMongoCollection<PermissionDocument> _permissions;
    private readonly IMongoCollection<SampleLedgerDocument> _sampleLedgers;
    private readonly IMongoCollection<CounterDocument> _counters;
    private readonly IMongoCollection<AllocationDocument> _allocations;
    private readonly IMongoCollection<SiteDocument> _sites;

    /// <summary>The name of the accounting database.</summary>
    public const string DefaultDatabase = "ixrito_accounting";

    private readonly TimeProvider _clock;

    /// <summary>Opens the books. <paramref name="database"/> defaults to the accounting database.</summary>
    public MongoBook(string connectionString, string? database = null, TimeProvider? clock = null)
    {
        // A caller can pass its own clock so Now and Today, and every date filter built from them,
        // can be pinned.
        _clock = clock ?? TimeProvider.System;
        // An explicit name wins; otherwise the name comes from the shared resolver under the key
        // "accounting".
        DatabaseName = database ?? DocumentDatabaseName.Resolve("accounting");
        _db = DocumentDatabase.Connect(connectionString, DatabaseName);
        _book = _db.GetCollection<BookDocument>("book");
        _accounts = _db.GetCollection<AccountDocument>("accounts");
        _organizations = _db.GetCollection<OrganizationDocument>("organizations");
        _contacts = _db.GetCollection<ContactDocument>("contacts");
        _invoices = _db.GetCollection<InvoiceDocument>("invoices");
        _bills = _db.GetCollection<BillDocument>("bills");
        _journal = _db.GetCollection<JournalEntryDocument>("journal");
        _reconciliations = _db.GetCollection<ReconciliationDocument>("reconciliations");
        _chargeCodes = _db.GetCollection<ChargeCodeDocument>("chargeCodes");
        _tariffs = _db.GetCollection<TariffDocument>("tariffs");
        _permissions = _db.GetCollection<PermissionDocument>("permissions");
        _sampleLedgers = _db.GetCollection<SampleLedgerDocument>("sampleLedgers");
        _counters = _db.GetCollection<CounterDocument>("counters");
        _allocations = _db.GetCollection<AllocationDocument>("allocations");
        // The sites collection is stored as "organizationSites", not "sites"; queries and the
        // index below go by that name.
        _sites = _db.GetCollection<SiteDocument>("organizationSites");
    }

    /// <summary>Creates the indexes every query here depends on. Safe to repeat and safe to race.</summary>
    internal async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Serves a month's entries newest first: equality on Month, then Date descending, which is
        // the shape JournalMonthAsync asks for.
        await _journal.Indexes.CreateOneAsync(
            new CreateIndexModel<JournalEntryDocument>(
                Builders<JournalEntryDocument>.IndexKeys.Ascending(j => j.Month).Descending(j => j.Date)),
            cancellationToken: ct).ConfigureAwait(false);
        // Status first, then Due, so the overdue query (status "Sent", due before today) is an
        // equality plus a range on this index.
        await _invoices.Indexes.CreateOneAsync(
            new CreateIndexModel<InvoiceDocument>(
                Builders<InvoiceDocument>.IndexKeys.Ascending(i => i.Status).Descending(i => i.Due)),
            cancellationToken: ct).ConfigureAwait(false);
        // Bills are read by status in due order, such as the "ToApprove" list sorted by Due.
        await _bills.Indexes.CreateOneAsync(
            new CreateIndexModel<BillDocument>(
                Builders<BillDocument>.IndexKeys.Ascending(b => b.Status).Ascending(b => b.Due)),
            cancellationToken: ct).ConfigureAwait(false);
        // A chart is read as a tree; walking it is one query per request, not one per account.
        await _accounts.Indexes.CreateOneAsync(
            new CreateIndexModel<AccountDocument>(Builders<AccountDocument>.IndexKeys.Ascending(a => a.ParentCode)),
            cancellationToken: ct).ConfigureAwait(false);
        // Backs OrganizationSitesAsync, whose filter is only the organisation id.
        await _sites.Indexes.CreateOneAsync(
            new CreateIndexModel<SiteDocument>(Builders<SiteDocument>.IndexKeys.Ascending(x => x.OrganizationId)),
            cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>The MongoDB client settings behind this instance.</summary>
    internal MongoClientSettings ClientSettings => _db.Client.Settings;

    /// <summary>The current moment, in UTC, from the clock this instance was given.</summary>
    internal DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>The current UTC date.</summary>
    internal DateTime Today => Now.Date;

    /// <summary>The name of the MongoDB database this instance reads and writes.</summary>
    public string DatabaseName { get; }

    /// <summary>Setup made so far, or an empty profile when the book has none.</summary>
    public async Task<BookProfile> ProfileAsync(CancellationToken ct = default)
        => (await _book.Find(Builders<BookDocument>.Filter.Empty).FirstOrDefaultAsync(ct).ConfigureAwait(false))
            ?.ToProfile() ?? new BookProfile("", false);

    /// <summary>Settings settled yet; a read that has not written one reports the defaults.</summary>
    public async Task<BookSettings> BookSettingsAsync(CancellationToken ct = default)
        => (await _book.Find(Builders<BookDocument>.Filter.Empty).FirstOrDefaultAsync(ct).ConfigureAwait(false))
            ?.ToSettings() ?? new BookSettings("", "USD", "1 January", "", DateOnly.FromDateTime(Today));

    /// <summary>The chart of accounts, in code order.</summary>
    public async Task<IReadOnlyList<Account>> AccountsAsync(CancellationToken ct = default)
        => (await _accounts
            .Find(Builders<AccountDocument>.Filter.Empty)
            .SortBy(a => a.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>Archives an account instead of deleting it.</summary>
    public Task ArchiveAccountAsync(string code, CancellationToken ct = default)
        => _accounts.UpdateOneAsync(
            a => a.Code == code, Builders<AccountDocument>.Update.Set(a => a.IsArchived, true),
            cancellationToken: ct);

    /// <summary>Adds an account to the chart.</summary>
    public async Task<Account> CreateAccountAsync(Account account, CancellationToken ct = default)
    {
        // The account is returned as given; the insert changes nothing in it, so the caller gets
        // back what it sent.
        await _accounts.InsertOneAsync(AccountDocument.From(account), cancellationToken: ct).ConfigureAwait(false);
        return account;
    }
}
