/*
 * Declares two internal read contracts. One looks up city and postal-code documents by state,
 * city, or country plus code. The other pages, counts and fetches catalogue terminal documents
 * filtered by a term and a set of ports.
 */
namespace Ixrito.Drayage.Storage;

internal interface ICityPostalRows
{
    Task<List<CityGroup>> CitiesAsync(string state,
        CancellationToken ct);
    Task<List<CityPostalDocument>> CodesOfCityAsync(string state,
        string city, CancellationToken ct);
    Task<CityPostalDocument?> ByCodeAsync(string country,
        string postalCode, CancellationToken ct);
}

internal interface ICatalogueTerminalRows
{
    Task<List<CatalogueTerminalDocument>> PageAsync(
        string term, IReadOnlyCollection<string> ports, int skip, int take,
        CancellationToken ct);
    Task<long> CountAsync(string term, IReadOnlyCollection<string> ports,
        CancellationToken ct);
    Task<List<CatalogueTerminalDocument>> FindAsync(
        IReadOnlyCollection<string> ids, CancellationToken ct);
}
