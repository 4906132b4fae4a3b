namespace Ixrito.Drayage.Application;

/// <summary>
/// One user-entered charge line. <paramref name="Id"/> is the caller's resulting id (see
/// <see cref="Charge.IdFor"/>/<see cref="Charge.NewId"/>). <paramref name="Direction"/> defaults to
/// income and <paramref name="Scope"/> to <see cref="ChargeScope.Header"/> with an empty
/// <paramref name="ContainerLineId"/>; container-scoped callers pass their scope and line id instead.
/// </summary>
public sealed record ChargeLineInput(
    string Id,
    string ChargeCodeId,
    string Description,
    decimal Qty,
    string Unit,
    decimal Rate,
    ChargeDirection Direction = ChargeDirection.Income,
    string PayeeId = "",
    ChargeScope Scope = ChargeScope.Header,
    string ContainerLineId = "",
    string? Provenance = null);
