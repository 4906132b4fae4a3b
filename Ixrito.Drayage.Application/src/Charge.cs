namespace Ixrito.Drayage.Application;

/// <summary>
/// A charge is an expected amount a container accrues. It is assessed at plan time from the
/// charge code, carried into a job as an editable working copy, optionally rated, and billed
/// once delivered.
///
/// Ownership is a polymorphic reference, <see cref="OwnerKind"/> + <see cref="OwnerRef"/>,
/// because a charge belongs either to a booking container (assessed at plan time) or to a job
/// container (the working copy).
///
/// <see cref="State"/> tracks where a charge is in its life cycle. <see cref="Provenance"/> records
/// how its amount came about and starts as "Unrated". <see cref="MovedFrom"/> names the line a
/// charge was moved from.
/// </summary>
public sealed record Charge(
    string Id,
    ChargeOwnerKind OwnerKind,
    string OwnerRef,
    int Line,
    string ChargeCodeId,
    ChargeScope Scope,
    ChargeDirection Direction,
    decimal Amount,
    ChargeState State = ChargeState.Pending,
    string Provenance = "Unrated",
    string? MovedFrom = null,
    string Description = "",
    decimal Qty = 1,
    string Unit = "",
    decimal Rate = 0,
    string? InvoiceId = null,
    string PayeeId = "",
    string ContainerLineId = "")
{
    /// <summary>
    /// A unique id for a charge of the given owner. Two codes can resolve onto the same line,
    /// so the line number alone is not a safe id.
    /// </summary>
    public static string NewId(ChargeOwnerKind kind, string ownerRef) =>
        $"{kind.ToString().ToLowerInvariant()}:{ownerRef}:{Guid.NewGuid():N}";

    /// <summary>Stable, human-meaningful id for charges identified by (owner, line).</summary>
    public static string IdFor(ChargeOwnerKind kind, string ownerRef, int line) =>
        $"{kind.ToString().ToLowerInvariant()}:{ownerRef}:{line}";

    /// <summary>
    /// Net signed value of a set of charges: income counts positive, every other direction negative.
    /// </summary>
    public static decimal Net(IEnumerable<Charge> charges) =>
        charges.Sum(c => c.Direction == ChargeDirection.Income ? c.Amount : -c.Amount);
}

/// <summary>
/// A charge code as seen from this context, with the income and expense accounts it posts to.
/// </summary>
public sealed record ChargeCodeSummary(
    string Id,
    string Code,
    string Name,
    bool IsRetired,
    string IncomeAccount = "",
    string ExpenseAccount = "");

/// <summary>
/// Placeholder directory used until accounting's real implementation is composed; every lookup faults.
/// </summary>
public sealed class NoChargeCodeDirectory : IChargeCodeDirectory
{
    /// <summary>
    /// The cancellation token is never read, so a cancelled caller gets the same faulted result as
    /// any other caller. Callers that need live codes must wait for accounting's real directory to
    /// be composed in place of this class.
    /// </summary>
    public Task<IReadOnlyList<ChargeCodeSummary>> LiveAsync(CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<ChargeCodeSummary>>();

    /// <summary>
    /// The ids are never read, so an empty collection, a null collection or duplicate ids all end
    /// the same way as a real lookup. The failure is not skipped even when there is nothing to look
    /// up, so callers must not rely on empty input short-circuiting here.
    /// </summary>
    public Task<IReadOnlyList<ChargeCodeSummary>> ByIdsAsync(
        IReadOnlyCollection<string> ids,
        CancellationToken ct = default) =>
        AccountingNotComposedException.Faulted<IReadOnlyList<ChargeCodeSummary>>();
}
