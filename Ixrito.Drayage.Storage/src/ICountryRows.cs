namespace Ixrito.Drayage.Storage;

/// <summary>
/// Country gazetteer row data (<see cref="CountryDocument"/>).
/// </summary>
internal interface ICountryRows
{
    /// <summary>
    /// Returns every country row, with no filter or paging.
    /// </summary>
    Task<List<CountryDocument>> AllAsync(CancellationToken ct);
}
