namespace Ixrito.Drayage.Application;

/// <summary>
/// Query port over the yard register (single-tenant).
/// </summary>
public interface IYardStore
{
    /// <summary>Every location.</summary>
    Task<IReadOnlyList<Yard>> ListAsync(CancellationToken ct = default);

    /// <summary>Upserts a location.</summary>
    Task SaveAsync(Yard yard, CancellationToken ct = default);

    /// <summary>Deletes a location.</summary>
    Task DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>Reserves the next Reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}
