/*
 * Maps the MongoDB invoice records, with each invoice's line items stored as embedded documents;
 * unknown stored fields are skipped when reading, and Number, Issued and Due must be present.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>Collection <c>invoices</c>.</summary>
[BsonIgnoreExtraElements]
public class InvoiceDocument
{
    /// <summary>
    /// The Guid is stored as a string instead of binary.
    /// </summary>
    [BsonId, BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public Guid Id { get; set; }

    [BsonRequired]
    public string Number { get; set; } = "";

    [BsonRequired]
    public DateTime Issued { get; set; }

    [BsonRequired]
    public DateTime Due { get; set; }

    public string Customer { get; set; } = "";

    /// <summary>The customer's name as it was when the invoice was written.</summary>
    public string CustomerName { get; set; } = "";

    /// <summary>
    /// New documents start as "Draft", the value InvoiceWrites.StillADraft requires before any edit
    /// applies.
    /// </summary>
    public string Status { get; set; } = "Draft";

    public string Amount { get; set; } = "";

    public List<DocumentLineDocument> Lines { get; set; } = [];

    public Guid? SaleOrderId { get; set; }

    public Guid? JournalEntryId { get; set; }
}

[BsonIgnoreExtraElements]
public class DocumentLineDocument
{
    public decimal Quantity { get; set; }

    public string Item { get; set; } = "";

    public string Description { get; set; } = "";

    public string UnitPrice { get; set; } = "";
}
