namespace Ixrito.Drayage.Application;

/// <summary>
/// The store behind the container listings, lookups, saves and deletes. The service normalises a
/// number before handing it here, so a lookup by a raw number may not find a container that is
/// recorded.
/// </summary>
public interface IContainerStore
{
    /// <summary>
    /// Every recorded container. The service dates each one and counts its free days after reading,
    /// so the store returns them as recorded.
    /// </summary>
    Task<IReadOnlyList<Container>> ListAsync(CancellationToken ct = default);

    /// <returns>The container, or null when nobody keeps an equipment record by that number.</returns>
    Task<Container?> GetAsync(string num, CancellationToken ct = default);

    /// <summary>
    /// Writes the container's own fields. Leaves the stopped dates and the per-container fee scales alone: the
    /// notices fill the dates, the fee scales are not a form field, and the notice clocks them as charges accrue.
    /// <paramref name="create"/> says the container's record is being made; save it without adopting a container
    /// that is already recorded under that number. That adoption is the old save-or-update: saving the form you
    /// opened half a second ago quietly rewrote the container under you.
    /// </summary>
    Task SaveAsync(Container container, bool create, CancellationToken ct = default);

    /// <summary>Drops the container's record entirely — every fee scale, the notices on it, and its RAMP rows —
    /// while keeping the orders and lines that named it. A missing container is not an error.</summary>
    Task DeleteAsync(string num, CancellationToken ct = default);
}
