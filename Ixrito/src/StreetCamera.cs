namespace Ixrito;

/// <summary>
/// A camera at ground level.
/// </summary>
public sealed record StreetCamera(
    GeoPoint At,
    double Bearing,
    double EyeMetres = 1.7,
    double FieldOfViewDegrees = 70,
    double FarMetres = 400,
    double Pitch = 0);
