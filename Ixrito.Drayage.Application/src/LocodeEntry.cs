
namespace Ixrito.Drayage.Application;

/// <summary>
/// One place from the UN/LOCODE directory.
/// </summary>
public sealed record LocodeEntry(
    string Locode,
    string Name,
    string Country,
    string? Subdivision = null,
    double? Latitude = null,
    double? Longitude = null,
    LocodeFunctions Functions = LocodeFunctions.None)
{
    /// <summary>
    /// True whenever the Port flag is set, whatever other functions the entry also carries
    /// alongside it.
    /// </summary>
    public bool IsPort => Functions.HasFlag(LocodeFunctions.Port);

    /// <summary>
    /// The code and the name joined into one label.
    /// </summary>
    public string ComposedLabel => Locode + " · " + Name;
}
