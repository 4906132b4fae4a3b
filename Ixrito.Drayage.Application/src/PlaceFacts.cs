
/*
 * Turns a place and its terminal count into the kind label, summary sentence, refusal message and
 * search match that place listings show, and maps a kind label or location function flags back to
 * a place kind.
 */
namespace Ixrito.Drayage.Application;

public static class PlaceFacts
{
    public const string NoTerminal = "No terminal here yet. A port with no terminal cannot receive a container.";
    public static string KindLabel(PlaceKind kind) => kind switch
    {
        PlaceKind.Seaport => "Seaport",
        PlaceKind.InlandCity => "Inland city",
        PlaceKind.RailTerminal => "Rail terminal",
        PlaceKind.InlandDepot => "Inland depot",
        _ => kind.ToString(),
    };
    /// <summary>
    /// Reverses KindLabel by trying every kind in turn, so any label KindLabel produces maps back;
    /// an unknown label falls back to Seaport.
    /// </summary>
    public static PlaceKind KindOf(string label) => Enum.GetValues<PlaceKind>().FirstOrDefault(k => KindLabel(k) == label, PlaceKind.Seaport);
    /// <summary>
    /// Flags are checked in this order, so a place flagged both Port and Rail counts as a Seaport.
    /// </summary>
    public static PlaceKind KindOf(LocodeFunctions functions)
        => functions.HasFlag(LocodeFunctions.Port) ? PlaceKind.Seaport
           : functions.HasFlag(LocodeFunctions.Rail) ? PlaceKind.RailTerminal
           : functions.HasFlag(LocodeFunctions.Multimodal) ? PlaceKind.InlandDepot
           : PlaceKind.InlandCity;
    public static string TerminalCell(Place place, int terminals)
    {
        ArgumentNullException.ThrowIfNull(place);
        return terminals.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    public static string Summary(Place place, int terminals)
    {
        ArgumentNullException.ThrowIfNull(place);
        var t = terminals == 1 ? "1 terminal here." : $"{terminals} terminals here.";
        // A non-blank authority replaces the kind label, e.g. a blank authority, InlandCity and 2
        // give "Inland city. 2 terminals here."
        return (place.Authority.Trim().Length > 0 ? place.Authority.Trim() : KindLabel(place.Kind)) + ". " + t;
    }
    public static string? Refusal(Place place, int terminals)
    {
        ArgumentNullException.ThrowIfNull(place);
        // Null means the place can receive; only a count of exactly zero refuses.
        return terminals == 0 ? NoTerminal : null;
    }
    public static bool Matches(Place place, string? search)
    {
        ArgumentNullException.ThrowIfNull(place);
        var needle = search?.Trim() ?? "";
        // A null or blank search matches every place.
        if (needle.Length == 0) { return true; }
        return place.Locode.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || place.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || place.Authority.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || place.Country.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
