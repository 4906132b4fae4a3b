namespace Ixrito.Drayage.Application;

/// <summary>The read model for one terminal yard's service area. Pure — no infrastructure.</summary>
public sealed record ServiceAreaPreview(int Adds, int AlreadyInside, int StayExcluded, string? Refusal = null)
{
    /// <summary>
    /// A refusal replaces the whole summary; for example (1, 3, 0) reads "Adds 1 city · 3 already
    /// inside".
    /// </summary>
    public string Text => Refusal ?? $"Adds {Adds} {(Adds == 1 ? "city" : "cities")} · "
                                  + $"{AlreadyInside} already inside"
                                  + (StayExcluded > 0 ? $" · {StayExcluded} stay excluded" : "");
}

/// <summary>A point that can anchor a service area, such as a yard.</summary>
public sealed record ServiceAreaAnchor(string Kind, string Id, string Label, double? Latitude, double? Longitude)
{
    /// <summary>
    /// An anchor with only one coordinate counts as unplaced.
    /// </summary>
    public bool IsPlaced => Latitude is not null && Longitude is not null;
}
