namespace Ixrito.Drayage.Application;

/// <summary>
/// One city with the postal codes inside it.
/// </summary>
public sealed record PostalCity(
    string Country,
    string State,
    string City,
    string PlaceGeoid,
    IReadOnlyList<string> Codes,
    string Edition = "")
{
    /// <summary>
    /// How many postal codes the city spans.
    /// </summary>
    public int PostalCodes => Codes.Count;
}
