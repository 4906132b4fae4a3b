using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Pricing;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>
    /// Every charge code in code order, with how many tariffs name it. The tariffs' codes are
    /// read back alone and counted here.
    /// </summary>
    public async Task<IReadOnlyList<ChargeCode>> ChargeCodesAsync(CancellationToken ct = default)
    {
        var codes = await _chargeCodes
            .Find(Builders<ChargeCodeDocument>.Filter.Empty)
            .SortBy(c => c.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Only each tariff's code is read back, so a tariff's size does not affect this query.
        var codeOfEachTariff = await _tariffs
            .Find(Builders<TariffDocument>.Filter.Empty)
            .Project(t => t.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // A code that no tariff names is missing from the map; GetValueOrDefault counts it as 0.
        var byCode = codeOfEachTariff.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
        return codes.Select(c => c.ToDomain(byCode.GetValueOrDefault(c.Code))).ToList();
    }

    /// <summary>
    /// The codes behind an estimate's lines, matched by id on the server. The tariff counts
    /// follow the same shape — only the tariffs naming those codes are read.
    /// </summary>
    public async Task<IReadOnlyList<ChargeCode>> ChargeCodesByIdsAsync(
        IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        // An empty list returns at once, without a query that would match nothing.
        if (ids.Count == 0)
        {
            return [];
        }

        var codes = await _chargeCodes
            .Find(Builders<ChargeCodeDocument>.Filter.In(c => c.Id, ids))
            .SortBy(c => c.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var codes1 = codes.Select(c => c.Code).ToList();
        var codeOfEachUsedTariff = await _tariffs
            .Find(Builders<TariffDocument>.Filter.In(t => t.Code, codes1))
            .Project(t => t.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var byCode = codeOfEachUsedTariff.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
        return codes.Select(c => c.ToDomain(byCode.GetValueOrDefault(c.Code))).ToList();
    }

    /// <summary>Inserts or replaces a charge code by its id, and returns it as sent.</summary>
    public async Task<ChargeCode> SaveChargeCodeAsync(ChargeCode code, CancellationToken ct = default)
    {
        // Upserting on the id lets the same call both create and edit; the document is replaced
        // whole, not merged.
        await _chargeCodes
            .ReplaceOneAsync(c => c.Id == code.Id, ChargeCodeDocument.From(code),
                new ReplaceOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        return code;
    }

    /// <summary>Retires a code instead of deleting it, so every charge that already used it still displays it.</summary>
    public Task RetireChargeCodeAsync(string id, CancellationToken ct = default)
        => _chargeCodes.UpdateOneAsync(
            c => c.Id == id, Builders<ChargeCodeDocument>.Update.Set(c => c.IsRetired, true),
            cancellationToken: ct);

    /// <summary>Every tariff, in code order.</summary>
    public async Task<IReadOnlyList<Tariff>> TariffsAsync(CancellationToken ct = default)
    {
        var tariffs = await _tariffs
            .Find(Builders<TariffDocument>.Filter.Empty)
            .SortBy(t => t.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return tariffs.Select(d => d.ToDomain()).ToList();
    }

    /// <summary>
    /// Inserts or replaces a tariff; a tariff that brings no id is given a new one.
    /// </summary>
    public async Task<Tariff> SaveTariffAsync(Tariff tariff, CancellationToken ct = default)
    {
        // An empty id means a new tariff; ObjectId gives it a unique string id before the upsert.
        var saved = tariff.Id.Length > 0 ? tariff : tariff with { Id = ObjectId.GenerateNewId().ToString() };
        await _tariffs
            .ReplaceOneAsync(t => t.Id == saved.Id, TariffDocument.From(saved),
                new ReplaceOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        return saved;
    }

    /// <summary>
    /// Every action and its grant, in a stable order the page can page and filter without a
    /// re-sort. No joins, no aggregates — one query.
    /// </summary>
    public async Task<IReadOnlyList<PermissionRow>> PermissionsAsync(CancellationToken ct = default)
        => (await _permissions
            .Find(Builders<PermissionDocument>.Filter.Empty)
            .SortBy(p => p.Action)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>
    /// Grant or revoke one action. An action not stored yet is created here, so the gate has
    /// something to find when it asks.
    /// </summary>
    public Task SetPermissionAsync(string action, bool granted, CancellationToken ct = default)
        => _permissions.UpdateOneAsync(
            p => p.Action == action, Builders<PermissionDocument>.Update.Set(p => p.Granted, granted),
            new UpdateOptions { IsUpsert = true }, ct);

    // --- Setup: templates, targeted seeding, and the books this one owns ----------------------

    /// <summary>
    /// The ready-to-go ledgers this software knows about: the documents in hand, merged with
    /// the built-ins in code.
    /// </summary>
    public async Task<IReadOnlyList<SampleLedger>> SampleLedgersAsync(CancellationToken ct = default)
        => StarterLedgers.Merge(
                await _sampleLedgers.Find(Builders<SampleLedgerDocument>.Filter.Empty).ToListAsync(ct)
                    .ConfigureAwait(false))
            .Select(d => d.ToDomain())
            .ToList();

    /// <summary>
    /// Creates the books from a template: inserts its chart and marks the book as having one.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No sample ledger with that id exists.</exception>
    public async Task CreateBooksAsync(string templateId, CancellationToken ct = default)
    {
        var document = await _sampleLedgers
            .Find(s => s.Id == templateId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        // A template can come from the database or from the built-ins in code; Resolve picks
        // between them, and a null result throws.
        var template = StarterLedgers.Resolve(templateId, document is null ? [] : [document])
            ?? throw new KeyNotFoundException($"No sample ledger {templateId}.");
        // This insert is ordered and does not skip duplicates, so running it on a chart that
        // already holds those codes throws; the seeding path below does not.
        if (template.Accounts.Count > 0)
        {
            await _accounts.InsertManyAsync(template.Accounts, cancellationToken: ct)
                .ConfigureAwait(false);
        }

        // SetOnInsert sets CreatedOn only when the book row is first made; later runs keep the
        // first date.
        await _book.UpdateOneAsync(
            b => b.Id == "book",
            Builders<BookDocument>.Update.Set(b => b.HasChart, true).SetOnInsert(b => b.CreatedOn, Now),
            new UpdateOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads a book's starter content — its chart and its charge codes. The chart leg leaves
    /// the book marked as having a chart.
    /// </summary>
    /// <exception cref="KeyNotFoundException">The book names no starter template.</exception>
    internal async Task<Ixrito.Application.SeedReport> SeedStarterAsync(
        string templateId, CancellationToken ct = default)
    {
        // The chart is seeded first because the charge codes are filtered by the codes the chart
        // then holds.
        var chart = await SeedChartAsync(templateId, ct).ConfigureAwait(false);
        var codes = await SeedChargeCodesAsync(templateId, ct).ConfigureAwait(false);
        return Ixrito.Application.SeedReport.Of(
            ("accounts", chart.Written["accounts"]), ("chargeCodes", codes.Written["chargeCodes"]));
    }

    /// <summary>The chart leg of the seed: the template's accounts missing from the book.</summary>
    /// <exception cref="KeyNotFoundException">The book names no starter template.</exception>
    internal async Task<Ixrito.Application.SeedReport> SeedChartAsync(
        string templateId, CancellationToken ct = default)
    {
        var template = await TemplateAsync(templateId, ct).ConfigureAwait(false);
        // Accounts already present are skipped as duplicates, so seeding again adds only what is
        // missing.
        var accounts = await InsertMissingAsync(_accounts, template.Accounts, ct).ConfigureAwait(false);
        await _book.UpdateOneAsync(
            b => b.Id == "book",
            Builders<BookDocument>.Update.Set(b => b.HasChart, true).SetOnInsert(b => b.CreatedOn, Now),
            new UpdateOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        return Ixrito.Application.SeedReport.Of(("accounts", accounts));
    }

    /// <summary>
    /// The catalog leg of the seed: the template's charge codes that fit the chart in hand,
    /// inserting the missing ones.
    /// </summary>
    internal async Task<Ixrito.Application.SeedReport> SeedChargeCodesAsync(
        string templateId, CancellationToken ct = default)
    {
        var chartCodes = await AccountCodesAsync(ct).ConfigureAwait(false);
        var wanted = StarterSeed.CodesToSeed(StarterSeed.ChargeCodesFor(templateId), chartCodes);
        var written = await InsertMissingAsync(_chargeCodes, wanted, ct).ConfigureAwait(false);
        return Ixrito.Application.SeedReport.Of(("chargeCodes", written));
    }

    /// <summary>
    /// Writes one named account of a template — only into a chart that already exists, when
    /// the code is missing from it and its parent is either absent from the template line or
    /// already in the chart.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No template with that id.</exception>
    internal async Task<Ixrito.Application.SeedReport> EnsureTemplateAccountAsync(
        string templateId, string code, CancellationToken ct = default)
    {
        var template = await TemplateAsync(templateId, ct).ConfigureAwait(false);
        var account = template.Accounts.FirstOrDefault(a => a.Code == code);
        var existing = await AccountCodesAsync(ct).ConfigureAwait(false);
        // Nothing is written when the code is unknown, the chart is empty, the account already
        // exists, or its parent is not in the chart yet, so no account is left without its parent.
        if (account is null || existing.Count == 0 || existing.Contains(code) ||
            (!string.IsNullOrEmpty(account.ParentCode) && !existing.Contains(account.ParentCode)))
        {
            return Ixrito.Application.SeedReport.Of(("accounts", 0));
        }

        var written = await InsertMissingAsync<AccountDocument>(_accounts, [account], ct).ConfigureAwait(false);
        return Ixrito.Application.SeedReport.Of(("accounts", written));
    }

    private async Task<SampleLedgerDocument> TemplateAsync(string templateId, CancellationToken ct)
    {
        var document = await _sampleLedgers
            .Find(s => s.Id == templateId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        return StarterLedgers.Resolve(templateId, document is null ? [] : [document])
            ?? throw new KeyNotFoundException($"No sample ledger {templateId}.");
    }

    private async Task<HashSet<string>> AccountCodesAsync(CancellationToken ct)
        => (await _accounts
            .Find(Builders<AccountDocument>.Filter.Empty)
            .Project(a => a.Code)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Inserts the documents in one unordered batch — so a single duplicate cannot stop the
    /// rest — and counts those that went in.
    /// </summary>
    private static async Task<int> InsertMissingAsync<T>(
        IMongoCollection<T> collection, IReadOnlyList<T> documents, CancellationToken ct)
    {
        if (documents.Count == 0)
        {
            return 0;
        }

        try
        {
            // With IsOrdered false the server keeps going past each rejected row, so the count
            // below is right.
            await collection.InsertManyAsync(
                    documents, new InsertManyOptions { IsOrdered = false }, ct)
                .ConfigureAwait(false);
            return documents.Count;
        }
        catch (MongoBulkWriteException e) when (e.WriteErrors.All(w =>
            w.Category == ServerErrorCategory.DuplicateKey))
        {
            // Rows already present are refused as duplicates; the rows beside them still went in.
            return documents.Count - e.WriteErrors.Count;
        }
    }

    /// <summary>
    /// The next number for a sequence, issued by the server in one atomic step.
    /// </summary>
    private async Task<string> NextNumberAsync(string sequence, string prefix, CancellationToken ct)
    {
        // Upsert together with Inc makes the first call create the counter at 1; the server does
        // the increment, so two callers never get the same number.
        var counter = await _counters.FindOneAndUpdateAsync(
            c => c.Id == sequence, Builders<CounterDocument>.Update.Inc(c => c.Next, 1L),
            new FindOneAndUpdateOptions<CounterDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After },
            ct).ConfigureAwait(false);
        // The number is padded to at least four digits: counter 7 gives "INV-0007", and 12345
        // gives "INV-12345".
        return $"{prefix}-{counter.Next:0000}";
    }
}
