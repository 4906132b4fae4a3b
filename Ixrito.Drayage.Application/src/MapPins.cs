using System.Collections.Generic;

namespace Ixrito.Drayage.Application;

/// <summary>
/// <para>A marker on the interactive map for a facility in the carrier's terminal network.</para>
/// </summary>
public sealed record TerminalPin(string Id, string Name, string PortLocode, string Code, double Latitude, double Longitude);

/// <summary>
/// <para>A marker on the interactive map for a city or census-designated place.</para>
/// </summary>
public sealed record CityPin(string PlaceGeoid, string Name, string State, double Latitude, double Longitude, bool IsCdp);

/// <summary>
/// <para>Mappable footprint for the map — ports, terminals and cities.</para>
/// <para><see cref="Notes"/> carries one line per entity that could not be placed on the map.</para>
/// </summary>
public sealed record MapPins(IReadOnlyList<PortPin> Ports, IReadOnlyList<TerminalPin> Terminals, IReadOnlyList<CityPin> Cities,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// One shared instance with all four lists empty, including Notes; its Any is always false.
    /// </summary>
    public static MapPins Empty { get; } = new([], [], [], []);

    /// <summary>
    /// Notes are not counted, so a map whose every entity failed placement still reports no markers
    /// even though it carries one note per failure.
    /// </summary>
    public bool Any => Ports.Count > 0 || Terminals.Count > 0 || Cities.Count > 0;
}

/// <summary>
/// <para>One zone a port marker is held in.</para>
/// </summary>
public sealed record ZoneHolding(string ZoneId, string ZoneName);

/// <summary>
/// <para>One label/value line of a map marker's selection panel.</para>
/// </summary>
public sealed record MapSelectionFact(string Label, string Value);

/// <summary>
/// <para>The map's selection — the clicked marker's kind and title plus the facts the detail panel renders.</para>
/// </summary>
public sealed record MapSelection(string Kind, string Title, IReadOnlyList<MapSelectionFact> Facts);
