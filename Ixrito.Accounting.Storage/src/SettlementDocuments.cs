using Ixrito.Accounting.Application.Settlement;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>Where a settlement put money: one document per allocation.</summary>
[BsonIgnoreExtraElements]
public sealed class AllocationDocument
{
    [BsonId]
    public string Id { get; set; } = "";
    public string SettlementId { get; set; } = "";
    public string Kind { get; set; } = SettlementKind.Receipt.ToString();
    public string DocumentId { get; set; } = "";
    /// <summary>
    /// LineId has no default, so a stored allocation may read back null here.
    /// </summary>
    public string LineId { get; set; }
    public string Amount { get; set; } = "0";
    public DateTime At { get; set; }
    public bool IsReversed { get; set; }

    /// <summary>
    /// IsReversed is not carried into the domain allocation, nor back out through From, so it
    /// survives only on the stored document.
    /// </summary>
    public Allocation ToDomain() => new(
        Id, SettlementId, Enum.Parse<SettlementKind>(Kind), DocumentId, LineId,
        Money.Parse(Amount), DateOnly.FromDateTime(At));

    public static AllocationDocument From(Allocation a) => new()
    {
        Id = a.Id, SettlementId = a.SettlementId, Kind = a.Kind.ToString(), DocumentId = a.DocumentId,
        LineId = a.LineId, Amount = Money.Write(a.Amount), At = a.At.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
    };
}

/// <summary>Whose money it was, which organization it is with, and where it went.</summary>
[BsonIgnoreExtraElements]
public sealed class ReceiptDocument
{
    [BsonId]
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Amount { get; set; } = "0";
    public string BankAccountCode { get; set; } = "";
    public DateTime At { get; set; }
    public bool IsReversed { get; set; }

    /// <summary>
    /// Allocations are loaded separately and passed in; this document stores none of them.
    /// </summary>
    public Receipt ToDomain(IReadOnlyList<Allocation> allocations) => new(
        Id, OrganizationId, Money.Parse(Amount), BankAccountCode, DateOnly.FromDateTime(At), allocations)
    { IsReversed = IsReversed };

    public static ReceiptDocument From(Receipt r) => new()
    {
        Id = r.Id, OrganizationId = r.OrganizationId, Amount = Money.Write(r.Amount),
        BankAccountCode = r.BankAccountCode, At = r.At.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), IsReversed = r.IsReversed,
    };
}

/// <summary>A payment of money we owed.</summary>
[BsonIgnoreExtraElements]
public sealed class PaymentDocument
{
    [BsonId]
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Amount { get; set; } = "0";
    public string BankAccountCode { get; set; } = "";
    public DateTime At { get; set; }
    public bool IsReversed { get; set; }

    public Payment ToDomain(IReadOnlyList<Allocation> allocations) => new(
        Id, OrganizationId, Money.Parse(Amount), BankAccountCode, DateOnly.FromDateTime(At), allocations)
    { IsReversed = IsReversed };

    public static PaymentDocument From(Payment p) => new()
    {
        Id = p.Id, OrganizationId = p.OrganizationId, Amount = Money.Write(p.Amount),
        BankAccountCode = p.BankAccountCode, At = p.At.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), IsReversed = p.IsReversed,
    };
}

/// <summary>A conversion between payables and receivables.</summary>
/// <remarks>
/// Which of its allocations took cash is recorded <em>on the document</em>, as the set of
/// funding document ids, not implied by the line each allocation points at.
/// </remarks>
[BsonIgnoreExtraElements]
public sealed class OffsetDocument
{
    [BsonId]
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public DateTime At { get; set; }
    /// <summary>The document ids that named a reserve — taken from this set, <em>not</em> from where the line lives now.</summary>
    public List<string> FundingDocumentIds { get; set; } = [];
    public bool IsReversed { get; set; }

    public Offset ToDomain(IReadOnlyList<Allocation> allocations)
    {
        // An allocation counts as funding when its DocumentId is in the stored set, whichever line
        // it now points at; every other allocation becomes a claim.
        var funding = allocations.Where(a => FundingDocumentIds.Contains(a.DocumentId));
        var claim = allocations.Where(a => !FundingDocumentIds.Contains(a.DocumentId));
        return new Offset(Id, OrganizationId, DateOnly.FromDateTime(At), [.. funding], [.. claim]) { IsReversed = IsReversed };
    }

    public static OffsetDocument From(Offset o) => new()
    {
        Id = o.Id, OrganizationId = o.OrganizationId, At = o.At.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        FundingDocumentIds = o.Funding.Select(a => a.DocumentId).Distinct().ToList(), IsReversed = o.IsReversed,
    };
}
