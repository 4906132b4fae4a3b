using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Settlement;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

[BsonIgnoreExtraElements]
public sealed class DocumentLineDocument
{
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public string Quantity { get; set; } = "0";         // invariant text — full precision
    public string UnitPrice { get; set; } = "0";

    /// The charge code id; optional for the same reason as every other additive document
    /// field.
    [BsonIgnoreIfNull] public string? ChargeCodeId { get; set; }

    /// The account override that wins over the code's own account; optional for the same
    /// reason.
    [BsonIgnoreIfNull] public string? AccountCode { get; set; }

    /// <summary>
    /// Quantity and unit price are held as invariant text, so a value like 0.333 comes back as
    /// exactly that decimal rather than a rounded double.
    /// </summary>
    public DocumentLine ToDomain() => new(Id, Description, Money.Parse(Quantity), Money.Parse(UnitPrice))
    {
        ChargeCodeId = ChargeCodeId,
        AccountCode = AccountCode
    };
    public static DocumentLineDocument From(DocumentLine l) => new()
    {
        Id = l.Id, Description = l.Description,
        Quantity = Money.Write(l.Quantity), UnitPrice = Money.Write(l.UnitPrice),
        ChargeCodeId = l.ChargeCodeId, AccountCode = l.AccountCode
    };
}

/// An invoice. Its own collection, keyed by the Number the UI already uses — so finding one by
/// the number the user typed is a single lookup, and an invoice stays out of the order book
/// except through its origin.
[BsonIgnoreExtraElements]
public sealed class InvoiceDocument
{
    /// <summary>
    /// The invoice number is the document id, so two invoices with the same number cannot both be
    /// stored.
    /// </summary>
    [BsonId] public string Number { get; set; } = "";
    public string Customer { get; set; } = "";
    /// Carried alongside the id so listing invoices stays a single query (as on bills).
    public string CustomerName { get; set; } = "";

    /// DateOnly round trip.
    public DateTime Issued { get; set; }
    public DateTime Due { get; set; }

    public string Amount { get; set; } = "0";           // invariant text — full precision
    public string Status { get; set; } = "Draft";
    public List<DocumentLineDocument> Lines { get; set; } = [];

    /// The delivery record — optional for the same reason as every other field added to a
    /// document after the first invoices were written: an old document just reads as never
    /// delivered.
    [BsonIgnoreIfNull] public InvoiceDeliveryDocument? LastDelivery { get; set; }

    public InvoiceSummary ToSummary(IReadOnlyList<Allocation> allocations)
    {
        string number = Number, customer = Customer;
        // Issued and Due are written at midnight by From, so taking the date part returns the
        // original calendar day.
        var issued = DateOnly.FromDateTime(Issued);
        var due = DateOnly.FromDateTime(Due);
        var amount = Money.Parse(Amount);
        IReadOnlyList<DocumentLine> lines = [.. Lines.Select(l => l.ToDomain())];
        // Outstanding is always worked out from the lines and this invoice's allocations, never
        // read from Amount; for example, lines of 100 and an allocation of 40 leave 60.
        var outstanding = Outstanding.OfDocument(lines, Mine(allocations));
        // Enum.Parse throws if the stored status text no longer names an InvoiceStatus member.
        var status = Enum.Parse<InvoiceStatus>(Status);

        return new InvoiceSummary(number, customer, issued, due, amount, outstanding, status)
        {
            CustomerName = CustomerName ?? ""
        };
    }

    public InvoiceDetail ToDetail(IReadOnlyList<Allocation> allocations)
    {
        var summary = ToSummary(allocations);
        // The lines are converted a second time here because ToSummary does not hand its own copy
        // back.
        IReadOnlyList<DocumentLine> lines = [.. Lines.Select(l => l.ToDomain())];
        return new InvoiceDetail(summary, lines)
        {
            Delivery = LastDelivery?.ToDomain()
        };
    }

    /// The allocations that belong to this invoice — settlement is recorded against the agreed
    /// transaction number, so the one the invoice already knows.
    private IReadOnlyList<Allocation> Mine(IReadOnlyList<Allocation> all) =>
        [.. all.Where(a => a.DocumentId == Number)];

    public static InvoiceDocument From(InvoiceSummary s, IEnumerable<DocumentLine>? lines = null) => new()
    {
        Number = s.Number, Customer = s.Customer, CustomerName = s.CustomerName,
        Issued = s.Issued.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), Due = s.Due.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        Amount = Money.Write(s.Amount), Status = s.Status.ToString(),
        Lines = [.. (lines ?? []).Select(DocumentLineDocument.From)]
    };
}

/// A delivery record embedded on the document it concerns rather than a collection of its
/// own — always read together with that document.
[BsonIgnoreExtraElements]
public sealed class InvoiceDeliveryDocument
{
    public DateTime At { get; set; }

    /// Who it was sent to — optional for the same reason every other added field is.
    [BsonIgnoreIfNull] public string? To { get; set; }
    public bool Accepted { get; set; }
    public string Detail { get; set; } = "";

    public InvoiceDelivery ToDomain() => new(
        new DateTimeOffset(DateTime.SpecifyKind(At, DateTimeKind.Utc)), To, Accepted, Detail);

    public static InvoiceDeliveryDocument From(InvoiceDelivery d) => new()
    {
        At = d.At.UtcDateTime, To = d.To, Accepted = d.Accepted, Detail = d.Detail
    };
}

/// A bill. Its own collection, keyed by the Number the UI already uses — so finding a bill by
/// the number the user typed is a single lookup, and a bill stays out of the order book until
/// (unless) it is deliberately associated with one.
[BsonIgnoreExtraElements]
public sealed class BillDocument
{
    [BsonId] public string Number { get; set; } = "";
    public string Vendor { get; set; } = "";

    /// Carried alongside the id so listing bills stays a single database query, with no
    /// extra round trip per bill. Empty for a bill before this field existed.
    public string VendorName { get; set; } = "";

    /// DateOnly round trip.
    public DateTime Due { get; set; }

    public string Amount { get; set; } = "0";           // invariant text — full precision
    public string Status { get; set; } = "ToApprove";
    public string Kind { get; set; } = "Invoice";
    public bool HasDocument { get; set; }

    /// The pay run it was scheduled into, once it has been. Absent for every bill written
    /// before this field existed, which reads as null.
    public string? PayRunNumber { get; set; }
    public List<DocumentLineDocument> Lines { get; set; } = [];

    /// <summary>
    /// The bill summary does not receive an outstanding figure; Remaining works that out separately
    /// when it is needed.
    /// </summary>
    public BillSummary ToSummary() => new(
        Number, Vendor, DateOnly.FromDateTime(Due), Money.Parse(Amount),
        Enum.Parse<BillStatus>(Status), Enum.Parse<BillKind>(Kind), HasDocument)
    {
        VendorName = VendorName ?? ""
    };

    /// <summary>
    /// The allocations are not used here, so BillDetail carries no remaining amount.
    /// </summary>
    public BillDetail ToDetail(IReadOnlyList<Allocation> allocations)
    {
        var summary = ToSummary();
        IReadOnlyList<DocumentLine> lines = [.. Lines.Select(l => l.ToDomain())];
        return new BillDetail(summary, lines);
    }

    /// What is still unmatched — recomputed rather than stored, so it can never drift from the
    /// allocations it is derived from. `allocations` is filtered to this bill first, so
    /// callers need not filter it themselves.
    public decimal Remaining(IReadOnlyList<Allocation> allocations)
    {
        IReadOnlyList<DocumentLine> lines = [.. Lines.Select(l => l.ToDomain())];
        IReadOnlyList<Allocation> mine = [.. allocations.Where(a => a.DocumentId == Number)];
        return Outstanding.OfDocument(lines, mine);
    }

    /// <summary>
    /// Lines and PayRunNumber are not copied, so a document built here starts with no lines and no
    /// pay run.
    /// </summary>
    public static BillDocument From(BillSummary b) => new()
    {
        Number = b.Number, Vendor = b.Vendor, VendorName = b.VendorName,
        Due = b.Due.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), Amount = Money.Write(b.Amount),
        Status = b.Status.ToString(), Kind = b.Kind.ToString(), HasDocument = b.HasDocument
    };
}

/// One posting of a journal entry, as it sits inside that entry.
[BsonIgnoreExtraElements]
public sealed class PostingDocument
{
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    /// <summary>
    /// Held as invariant text so a value like 0.1 keeps its exact decimal form and does not pick up
    /// binary rounding.
    /// </summary>
    public string Amount { get; set; } = "0";        // decimal round-trips through text, not a double
    public string? Memo { get; set; }

    public Posting ToDomain() => new(AccountCode, AccountName, Money.Parse(Amount), Memo);
    public static PostingDocument From(Posting p) => new()
    {
        AccountCode = p.AccountCode, AccountName = p.AccountName,
        Amount = Money.Write(p.Amount), Memo = p.Memo
    };
}
