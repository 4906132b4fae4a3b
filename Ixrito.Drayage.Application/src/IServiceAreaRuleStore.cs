using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>What the study takes in, and what it leaves out of what it took in.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IServiceAreaRuleStore
{
    /// <summary>
    /// Every rule, whether it takes in or leaves out.
    /// </summary>
    Task<IReadOnlyList<ServiceAreaRule>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// No create flag, unlike most stores here.
    /// </summary>
    Task SaveAsync(ServiceAreaRule rule, CancellationToken ct = default);

    Task RemoveAsync(string id, CancellationToken ct = default);
}
