using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Price sheets.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ITariffStore
{
    Task<IReadOnlyList<Tariff>> ListAsync(CancellationToken ct = default);

    /// <summary>Inserts only the sheets whose reference is not already present. For seeding.</summary>
    Task<int> AddMissingAsync(IReadOnlyList<Tariff> tariffs, CancellationToken ct = default);

    /// <summary>
    /// Nullable: the id may name no sheet.
    /// </summary>
    Task<Tariff?> GetAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// The caller says new or existing. AddMissingAsync is the path that skips references already
    /// present.
    /// </summary>
    Task SaveAsync(Tariff tariff, bool create, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
    /// <summary>The next <c>TP-NNNN</c> reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}
