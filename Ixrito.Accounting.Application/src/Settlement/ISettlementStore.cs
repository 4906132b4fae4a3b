
/*
 * Stores settlements against open documents. Open invoices and open approved bills are listed per
 * organization id. Receipts, payments and offsets are each saved through their own method, which
 * returns the same type it takes. ReverseAsync takes a SettlementKind with the id, so one method
 * serves all three kinds.
 */
namespace Ixrito.Accounting.Application.Settlement;

public interface ISettlementStore
{
	Task<IReadOnlyList<SettleableDocument>> OpenInvoicesAsync(string organizationId, CancellationToken ct = default);

	Task<IReadOnlyList<SettleableDocument>> OpenApprovedBillsAsync(string organizationId, CancellationToken ct = default);

	Task<Receipt> SaveReceiptAsync(Receipt receipt, CancellationToken ct = default);

	Task<Payment> SavePaymentAsync(Payment payment, CancellationToken ct = default);

	Task<Offset> SaveOffsetAsync(Offset offset, CancellationToken ct = default);

	Task ReverseAsync(SettlementKind kind, string id, CancellationToken ct = default);

	Task<IReadOnlyList<string>> OffsettableOrganizationsAsync(CancellationToken ct = default);

	Task<IReadOnlyList<Receipt>> ReceiptsAsync(CancellationToken ct = default);

	Task<IReadOnlyList<Payment>> PaymentsAsync(CancellationToken ct = default);
}
