using Ixrito.Application;
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Read access to the countries.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ICountryDirectory
{
    /// <summary>Lists every country.</summary>
    Task<IReadOnlyList<IsoCountry>> ListAsync(CancellationToken ct = default);
}
