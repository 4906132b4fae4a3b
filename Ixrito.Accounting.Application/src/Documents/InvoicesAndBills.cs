/*
 * Results of creating an invoice or a bill, where each factory fills either the created detail or
 * the refusal reason and leaves the other null.
 */
namespace Ixrito.Accounting.Application.Documents;

public sealed record InvoiceCreateOutcome(InvoiceDetail? Created, string? Refusal)
{
    public static InvoiceCreateOutcome Of(InvoiceDetail created) => new(created, null);
    public static InvoiceCreateOutcome Refused(string why) => new(null, why);
}

/// <summary>
/// Same shape as InvoiceCreateOutcome, carrying a BillDetail instead.
/// </summary>
public sealed record BillCreateOutcome(BillDetail? Created, string? Refusal)
{
    public static BillCreateOutcome Of(BillDetail created) => new(created, null);
    public static BillCreateOutcome Refused(string why) => new(null, why);
}
