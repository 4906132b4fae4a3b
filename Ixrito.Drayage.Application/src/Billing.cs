/*
 * Pairs a charge with its customer and code for billing, and reports a billing run's invoice,
 * count, net total and records or its refusal.
 */
namespace Ixrito.Drayage.Application;

public sealed record BillingRow(
    Charge  Charge,
    string  CustomerOrganizationId,
    string  CustomerRef,
    string  Code,
    string  CustomerName = "",
    string  CodeName = ""
)
{
    public string From => this.Charge.OwnerRef;
}

public sealed record BillingOutcome(
    string? InvoiceId,
    int     Count,
    decimal Net,
    IReadOnlyList<string> Records,
    string? Refusal = null
)
{

    public static BillingOutcome Refused(string why) =>
        new(null, 0, decimal.Zero, Array.Empty<string>(), why);
    /// <summary>
    /// Refused always leaves InvoiceId null, so a refused outcome never counts as raised.
    /// </summary>
    public bool Raised => InvoiceId is not null && Refusal is null;
}
