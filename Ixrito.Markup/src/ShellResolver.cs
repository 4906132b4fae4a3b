/*
 * Records pairing a target with its kind and optional layer, and coded, located problems.
 */
namespace Ixrito.Markup;

public sealed record ShellResolution(
    ShellTargetKind Kind,
    string Target,
    EntityRouteLayer? Layer = null);

public sealed record ShellProblem(
    string Code,
    string Where,
    string Message);
