/*
 * Immutable command record; omitted arguments mean a Save on the Main route, with null entity and
 * connector.
 */
namespace Ixrito.Markup;

public sealed record EntityCommandAction(
    EntityCommandActionKind Kind = EntityCommandActionKind.Save,
    string? Entity = null,
    EntityRouteIntent Intent = EntityRouteIntent.Main,
    string? Connector = null);
