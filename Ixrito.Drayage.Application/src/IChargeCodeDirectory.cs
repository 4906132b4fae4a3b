namespace Ixrito.Drayage.Application;

/// <summary>
/// Read access to the charge codes. The consuming program supplies the implementation.
/// </summary>
public interface IChargeCodeDirectory
{
    /// <summary>The live charge codes.</summary>
    Task<IReadOnlyList<ChargeCodeSummary>> LiveAsync(CancellationToken ct = default);

    /// <summary>
    /// The codes among the named ids.
    /// </summary>
    Task<IReadOnlyList<ChargeCodeSummary>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default);
}
