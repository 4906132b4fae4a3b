namespace Ixrito.Markup;

/// <summary>
/// Declares two enums for entity route intent and route layer.
/// </summary>
public enum EntityRouteIntent
{
    Main,
    Home,
    Lookup,
}

public enum EntityRouteLayer
{
    Entity,
    Generated,
}
