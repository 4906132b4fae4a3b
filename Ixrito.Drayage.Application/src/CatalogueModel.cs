using System.Text.Json.Serialization;



namespace Ixrito.Drayage.Application;



/// <summary>
/// One catalogued terminal of a shipping line. The service on the other side of
/// the relay reads this shape back, so the two sides must serialise
/// field-for-field. Camel-cased like every relay wire record — see
/// <see cref="DrayageRelayJson" />.
/// </summary>
/// <param name="TerminalCode">The carrier's terminal code.</param>
/// <param name="City">The terminal's city.</param>
/// <param name="PostalCode">The terminal's postcode.</param>
/// <param name="Country">ISO 3166-1 alpha-2.</param>
/// <param name="Locode">UN/LOCODE of the terminal.</param>
/// <param name="Name">Operating company.</param>
/// <param name="Opened">Year operations commenced.</param>
/// <param name="Closed">The code is terminated.</param>
public sealed record CatalogueTerminal(
    [property: JsonRequired] string TerminalCode,
    [property: JsonRequired] string Locode,
    [property: JsonRequired] string Name,
    [property: JsonRequired] string City,
    [property: JsonRequired] string PostalCode,
    [property: JsonRequired] string Country,
    [property: JsonRequired] int Opened,
    [property: JsonRequired] bool Closed);



/// <summary>A page of catalogue terminals plus the cursor for the next one.</summary>
/// <param name="Terminals">One page of catalogue terminals.</param>
/// <param name="NextCursor">The cursor for the next page, or null after the last page.</param>
public sealed record CatalogueTerminalPage(
    [property: JsonRequired] IReadOnlyList<CatalogueTerminal> Terminals,
    [property: JsonRequired] string? NextCursor);
