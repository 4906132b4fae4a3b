using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

[BsonIgnoreExtraElements]
public sealed class ChargeDocument
{
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("ownerKind")] public string OwnerKind { get; set; } = nameof(ChargeOwnerKind.Quote);
    [BsonElement("ownerRef")] public string OwnerRef { get; set; } = "";
    [BsonElement("line")] public int Line { get; set; }
    [BsonElement("chargeCodeId")] public string ChargeCodeId { get; set; } = "";
    [BsonElement("scope")] public string Scope { get; set; } = nameof(ChargeScope.Header);
    [BsonElement("direction")] public string Direction { get; set; } = nameof(ChargeDirection.Income);
    [BsonElement("amount")] public decimal Amount { get; set; }
    [BsonElement("state")] public string State { get; set; } = nameof(ChargeState.Pending);
    /// <summary>
    /// An element missing from the stored document leaves the initializer value, so unrated
    /// provenance, quantity 1 and the enum defaults apply to older documents.
    /// </summary>
    [BsonElement("provenance")] public string Provenance { get; set; } = ChargeRating.UnratedPrefix;
    [BsonElement("movedFrom")] public string? MovedFrom { get; set; }
    [BsonElement("description")] public string Description { get; set; } = "";
    [BsonElement("qty")] public decimal Qty { get; set; } = 1m;
    [BsonElement("unit")] public string Unit { get; set; } = "";
    [BsonElement("rate")] public decimal Rate { get; set; }
    [BsonElement("invoiceId")] public string? InvoiceId { get; set; }
    [BsonElement("payeeId")] public string PayeeId { get; set; } = "";
    [BsonElement("containerLineId")] public string ContainerLineId { get; set; } = "";

    /// <summary>
    /// Enum.TryParse is case-sensitive here, so "income" falls back to Income only by way of the
    /// default. A numeric string such as "7" parses even when no member has that value.
    /// </summary>
    public Charge ToDomain() => new(
        Id: Id,
        OwnerKind: Enum.TryParse<ChargeOwnerKind>(OwnerKind, out var k) ? k : ChargeOwnerKind.Quote,
        OwnerRef: OwnerRef,
        Line: Line,
        ChargeCodeId: ChargeCodeId,
        Scope: Enum.TryParse<ChargeScope>(Scope, out var sc) ? sc : ChargeScope.Header,
        Direction: Enum.TryParse<ChargeDirection>(Direction, out var dir) ? dir : ChargeDirection.Income,
        Amount: Amount,
        State: Enum.TryParse<ChargeState>(State, out var st) ? st : ChargeState.Pending,
        Provenance: Provenance,
        MovedFrom: MovedFrom,
        Description: Description,
        Qty: Qty,
        Unit: Unit,
        Rate: Rate,
        InvoiceId: InvoiceId,
        PayeeId: PayeeId,
        ContainerLineId: ContainerLineId);

    public static ChargeDocument From(Charge c) => new()
    {
        Id = c.Id,
        OwnerKind = c.OwnerKind.ToString(),
        OwnerRef = c.OwnerRef,
        Line = c.Line,
        ChargeCodeId = c.ChargeCodeId,
        Scope = c.Scope.ToString(),
        Direction = c.Direction.ToString(),
        Amount = c.Amount,
        State = c.State.ToString(),
        Provenance = c.Provenance,
        MovedFrom = c.MovedFrom,
        Description = c.Description,
        Qty = c.Qty,
        Unit = c.Unit,
        Rate = c.Rate,
        InvoiceId = c.InvoiceId,
        PayeeId = c.PayeeId,
        ContainerLineId = c.ContainerLineId,
    };
}
