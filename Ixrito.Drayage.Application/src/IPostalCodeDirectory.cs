using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The consumed postal-code library — the one place this domain learns how a
/// city names its postal codes, and the canonical spelling of both. A
/// consulted library feature, so relayed like the other directories.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IPostalCodeDirectory
{
    /// <summary>The cities a state contains, alphabetical by city.</summary>
    Task<IReadOnlyList<PostalCity>> CitiesAsync(string state, CancellationToken ct = default);

    /// <summary>Every postal code a city names, lowest first. Empty when that
    /// city keeps none.</summary>
    Task<IReadOnlyList<CityPostalCode>> CodesOfCityAsync(string state, string city, CancellationToken ct = default);

    /// <summary>The city a postal code names, or nothing when the library has
    /// never heard of the code. <paramref name="country"/> is an ISO country
    /// code.</summary>
    Task<CityPostalCode?> CityOfCodeAsync(string postalCode, string country = "US", CancellationToken ct = default);
}
