/*
 * Records that carry each city's reasons, exclusion flag and postal codes, and a listing that
 * groups those rows with counts, an edition and a note.
 */
namespace Ixrito.Drayage.Application;

public sealed record CityCode(string PostalCode, string? HeldBy = null);

public sealed record CityView(
    ServiceAreaCity City, IReadOnlyList<string> Reasons, bool Excluded, IReadOnlyList<CityCode> Codes)
{
    public int HeldCodes => Codes.Count(c => c.HeldBy is not null);

    /// <summary>
    /// True only when the city is not excluded and "added individually" is its sole reason; any
    /// second reason makes it false.
    /// </summary>
    public bool OnlyByItsOwnRule =>
        !Excluded && Reasons is { Count: 1 } && Reasons[0] == "added individually";
}

public sealed record CityListing(
    IReadOnlyList<CityView> Rows, int Inside, int Rules, string Edition, string Note = "")
{
    public static CityListing Empty(string note) => new([], 0, 0, "", note);
}
