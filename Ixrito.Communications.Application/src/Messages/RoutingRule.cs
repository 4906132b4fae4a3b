namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// A routing rule — the tag a module stamps on its messages, the module that
/// does it, and the rule's order.
/// </summary>
public sealed record RoutingRule(string Tag, string Module, int Order);
