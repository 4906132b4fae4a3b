namespace Ixrito.Markup;


/// <summary>Route answer for an entity query.</summary>
public sealed record EntityRouteAnswer(
    EntityRouteIntent Intent,
    string Target,
    EntityRouteLayer Layer)
{
    /// <summary>True when the answer came from the generated layer.</summary>
    public bool Generated => this.Layer == EntityRouteLayer.Generated;
}

/// <summary>One dependency row with an explicit direction.</summary>
public sealed record EntityDependencyRow(
    string Name,
    string Via,
    EntityDependencyImpact Impact,
    string Kind = "",
    string Path = null);
