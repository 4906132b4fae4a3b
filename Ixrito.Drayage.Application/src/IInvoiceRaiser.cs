namespace Ixrito.Drayage.Application;

/// <summary>
/// Raises invoices. The consuming program supplies the implementation.
/// </summary>
public interface IInvoiceRaiser
{
    /// <summary>
    /// Raises one invoice to <paramref name="customerOrganizationId"/>, issued on
    /// <paramref name="issued"/>, with the lines given.
    /// </summary>
    /// <returns>The raised invoice.</returns>
    Task<InvoiceRaised> RaiseAsync(string customerOrganizationId, DateOnly issued, IReadOnlyList<InvoiceLineRequest> lines, CancellationToken ct = default);
}
