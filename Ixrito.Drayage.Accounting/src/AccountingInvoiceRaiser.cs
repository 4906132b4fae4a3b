using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Accounting;

/// <summary>Raises drayage's invoices as drafts in Accounting.</summary>
public sealed class AccountingInvoiceRaiser(InvoiceService invoices) : IInvoiceRaiser
{
    /// <summary>
    /// One draft invoice with a line per request, each priced by its charge code; Accounting's
    /// refusal comes back as the result's refusal.
    /// </summary>
    public async Task<InvoiceRaised> RaiseAsync(string customerOrganizationId, DateOnly issued,
        IReadOnlyList<InvoiceLineRequest> lines, CancellationToken ct = default)
    {
        var outcome = await invoices.CreateDraftAsync(customerOrganizationId, issued,
                [.. lines.Select(l => new DocumentLine("", l.Description, l.Quantity, l.UnitPrice) { ChargeCodeId = l.ChargeCodeId })],
                ct: ct)
            .ConfigureAwait(false);
        return outcome.Created is { } created
            ? new InvoiceRaised(created.Summary.Number)
            : new InvoiceRaised("", outcome.Refusal);
    }
}
