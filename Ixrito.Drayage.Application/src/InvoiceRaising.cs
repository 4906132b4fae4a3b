/*
 * Defines invoice line requests and a raise result, plus a raiser that never raises and passes
 * every call to AccountingNotComposedException.Faulted.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

public sealed record InvoiceLineRequest(
    string ChargeCodeId,
    string Description,
    decimal Quantity,
    decimal UnitPrice
);

public sealed record InvoiceRaised(
    string InvoiceId,
    string? Refusal = null
)
{
    /// <summary>
    /// Unlike BillingOutcome.Raised, an empty invoice id also counts as not raised.
    /// </summary>
    public bool Raised => InvoiceId is { Length: > 0 } && Refusal is null;
}

public sealed class NoInvoiceRaiser : IInvoiceRaiser
{
    public Task<InvoiceRaised> RaiseAsync(
        string customerOrganizationId,
        DateOnly issued,
        IReadOnlyList<InvoiceLineRequest> lines,
        CancellationToken ct = default)
        => AccountingNotComposedException.Faulted<InvoiceRaised>();
}
