namespace Ixrito;

/// <summary>
/// A reference to a map feature: a stable identity and a display kind.
/// </summary>
public readonly record struct MapFeatureRef(string Id, string Kind);

/// <summary>
/// Something drawn on the map that can be named, shown in a tooltip and referred to by id.
/// </summary>
public abstract class MapFeature
{
    protected MapFeature(string id, string kind)
    {
        Id = id;
        Kind = kind;
        Fields = Array.Empty<MapField>();
    }

    public abstract GeoBounds Bounds { get; }

    public string Id { get; }

    public string Kind { get; }

    public string? Label { get; init; }

    public string? Tooltip { get; init; }

    public IReadOnlyList<MapField> Fields { get; init; }

    /// <summary>
    /// Equality covers only Id and Kind, so refs built at different times for the same feature
    /// compare equal.
    /// </summary>
    public MapFeatureRef Ref => new(Id, Kind);
}
