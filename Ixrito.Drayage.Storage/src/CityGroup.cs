/*
 * Holds a list of codes for one city, place geoid and country, with an optional edition.
 */
using System.Collections.Generic;

namespace Ixrito.Drayage.Storage;
/// <summary>
/// Record equality compares Codes by list reference, not by its contents.
/// </summary>
internal sealed record CityGroup(
    string City,
    string PlaceGeoid,
    string Country,
    List<string> Codes,
    string Edition = null);
