namespace Ixrito.Drayage.Application;

/// <summary>
/// Query port over the yard position map (single-tenant).
/// </summary>
public interface IYardPositionStore
{
    /// <summary>Every position.</summary>
    Task<IReadOnlyList<YardPosition>> ListAsync(CancellationToken ct = default);

    /// <summary>Upserts a position.</summary>
    Task SaveAsync(YardPosition position, CancellationToken ct = default);

    /// <summary>Deletes a position.</summary>
    Task DeleteAsync(string yardId, string position, CancellationToken ct = default);
}
