using System;
using System.Runtime.CompilerServices;

namespace Ixrito;

/// <summary>A point on the Earth as latitude/longitude in degrees (WGS84).</summary>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    /// <summary>
    /// The invariant culture keeps the decimal point as '.', with at most five decimals, e.g.
    /// "51.5, -0.12746".
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{Latitude:0.#####}, {Longitude:0.#####}");
}
