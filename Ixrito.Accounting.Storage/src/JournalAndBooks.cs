using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Pricing;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// One ledger entry after another — each its own document, since entries are an indefinite
/// stream rather than a single value to replace.
[BsonIgnoreExtraElements]
public sealed class JournalEntryDocument
{
    [BsonId] public string Id { get; set; } = "";
    public DateTime Date { get; set; }                  // DateOnly round trip
    public string Description { get; set; } = "";
    public List<PostingDocument> Postings { get; set; } = [];

    /// The document this entry came from, and what was done to it — null for an entry keyed in
    /// directly.
    public string? SourceModule { get; set; }
    public string? SourceKey { get; set; }

    /// The entry this one cancels, when it is a reversal, stored as the original's id.
    public string? ReversalOf { get; set; }

    /// "yyyy-MM" of the entry's date, stored so the month report groups and sorts in the
    /// database rather than materialising every journal entry to decide which month each one
    /// belongs to. Written on every save; optional for entries written before it existed.
    public string Month { get; set; } = "";

    public JournalEntry ToDomain() => new(Id, DateOnly.FromDateTime(Date), Description,
        [.. Postings.Select(p => p.ToDomain())], SourceModule, SourceKey, ReversalOf);

    public static JournalEntryDocument From(JournalEntry e) => new()
    {
        Id = e.Id,
        Date = e.Date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        Description = e.Description,
        Postings = [.. e.Postings.Select(PostingDocument.From)],
        SourceModule = e.SourceModule,
        SourceKey = e.SourceKey,
        ReversalOf = e.ReversalOf,
        Month = AccountingPeriod.For(e.Date).Label
    };
}

/// A line of a statement, as it sits inside its reconciliation.
[BsonIgnoreExtraElements]
public sealed class BankLineDocument
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }                  // DateOnly round trip
    public string Description { get; set; } = "";
    public string Amount { get; set; } = "0";           // decimal round-trips through text
    public string? MatchedEntryId { get; set; }

    public BankLine ToDomain() => new(Id, DateOnly.FromDateTime(Date), Description, Money.Parse(Amount))
    {
        MatchedEntryId = MatchedEntryId
    };

    public static BankLineDocument From(BankLine l) => new()
    {
        Id = l.Id,
        Date = l.Date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        Description = l.Description,
        Amount = Money.Write(l.Amount),
        MatchedEntryId = l.MatchedEntryId
    };
}

/// A reconciliation, lines embedded — the same shape the invoice and the bill take, for the
/// same reason: always read whole.
[BsonIgnoreExtraElements]
public sealed class ReconciliationDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string AccountCode { get; set; } = "";
    public string Period { get; set; } = "";

    /// The statement in full, balance and lines both — so opening one needs nothing else, and
    /// outstanding is recomputed from the lines held rather than stored alongside them.
    public string StatementBalance { get; set; } = "0";  // decimal round-trips through text

    public List<BankLineDocument> Lines { get; set; } = [];

    public DateTime? FinishedOn { get; set; }

    public Reconciliation ToDomain() => new(Id, AccountCode, Period,
        Money.Parse(StatementBalance), [.. Lines.Select(l => l.ToDomain())]);

    public static ReconciliationDocument From(Reconciliation r) => new()
    {
        Id = r.Id,
        AccountCode = r.AccountCode,
        Period = r.Period,
        StatementBalance = Money.Write(r.StatementBalance),
        Lines = [.. r.Lines.Select(BankLineDocument.From)]
    };
}

/// A charge code's definition.
[BsonIgnoreExtraElements]
public sealed class ChargeCodeDocument
{
    [BsonId] public string Id { get; set; } = "";

    /// The business code — the key other rows refer to by value, never by row id. Never
    /// renamed in place: retiring (below) plus creating a new code covers every case a rename
    /// would, without invalidating a key anything already holds.
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string IncomeAccount { get; set; } = "";
    public string ExpenseAccount { get; set; } = "";

    /// Retired, never deleted — a tariff or document line already pointing at this code
    /// must keep resolving; retirement only stops new rows being built with it.
    public bool IsRetired { get; set; }

    /// <summary>
    /// The tariff count comes from the caller because it is not stored on the code document.
    /// </summary>
    public ChargeCode ToDomain(int tariffCount) => new(
        Id, Code, Name, IncomeAccount, ExpenseAccount, IsRetired, tariffCount);

    /// <summary>
    /// IsRetired is copied across, so saving a retired code keeps it retired.
    /// </summary>
    public static ChargeCodeDocument From(ChargeCode c) => new()
    {
        Id = c.Id,
        Code = c.Code,
        Name = c.Name,
        IncomeAccount = c.IncomeAccount,
        ExpenseAccount = c.ExpenseAccount,
        IsRetired = c.IsRetired
    };
}

/// One version of a tariff's rate — always stored embedded in its owning tariff, never
/// written on its own.
[BsonIgnoreExtraElements]
public sealed class TariffVersionDocument
{
    public DateTime EffectiveFrom { get; set; }         // DateOnly round trip
    /// <summary>
    /// A null end date means the version has no end and stays open; it is kept as null rather than
    /// given a sentinel date.
    /// </summary>
    public DateTime? EffectiveTo { get; set; }          // DateOnly? round trip
    public string Rate { get; set; } = "0";             // decimal round-trips through text
    public string Unit { get; set; } = "";

    public TariffVersion ToDomain() => new(
        DateOnly.FromDateTime(EffectiveFrom),
        EffectiveTo is null ? null : DateOnly.FromDateTime(EffectiveTo.Value),
        Money.Parse(Rate),
        Unit);

    public static TariffVersionDocument From(TariffVersion v) => new()
    {
        EffectiveFrom = v.EffectiveFrom.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        EffectiveTo = v.EffectiveTo?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        Rate = Money.Write(v.Rate),
        Unit = v.Unit
    };
}

/// A tariff — always carries its own versions embedded, never as a separate collection.
[BsonIgnoreExtraElements]
public sealed class TariffDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public List<TariffVersionDocument> Versions { get; set; } = [];

    /// Null for every tariff written before the party catalogue existed.
    public string? OrganizationId { get; set; }
    public string? OrganizationName { get; set; }

    /// <summary>
    /// The versions are handed over in stored order; this method does not sort them or check them
    /// for overlap.
    /// </summary>
    public Tariff ToDomain() => new(Id, Code, Name, OrganizationId, OrganizationName,
        [.. Versions.Select(v => v.ToDomain())]);

    public static TariffDocument From(Tariff t) => new()
    {
        Id = t.Id,
        Code = t.Code,
        Name = t.Name,
        OrganizationId = t.OrganizationId,
        OrganizationName = t.OrganizationName,
        Versions = [.. t.Versions.Select(TariffVersionDocument.From)]
    };
}

[BsonIgnoreExtraElements]
public sealed class PermissionDocument
{
    /// <summary>
    /// The action name is the document id, so each action can have only one permission row.
    /// </summary>
    [BsonId] public string Action { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Granted { get; set; }

    public PermissionRow ToDomain() => new(Action, Description, Granted);
}

/// One replaceable document per sample set, holding everything the sample screen needs.
[BsonIgnoreExtraElements]
public sealed class SampleLedgerDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<AccountDocument> Accounts { get; set; } = [];

    /// <summary>
    /// Only the number of accounts reaches the domain object; the accounts themselves stay on the
    /// document.
    /// </summary>
    public SampleLedger ToDomain() => new(Id, Name, Description, Accounts.Count);
}

/// Per-type counters. Lives in its own collection rather than beside the data it numbers, so
/// resetting that data cannot reset its numbering.
[BsonIgnoreExtraElements]
public sealed class CounterDocument
{
    [BsonId] public string Id { get; set; } = "";
    /// <summary>
    /// Next is a long, so the counter will not overflow at int.MaxValue.
    /// </summary>
    public long Next { get; set; }
}
