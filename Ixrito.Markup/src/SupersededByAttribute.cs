namespace Ixrito.Markup;

/// <summary>Marks a control as superseded: the control that replaces it and why, which the
/// control inventory reports.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SupersededByAttribute(string successor, string? reason = null) : Attribute
{
    /// <summary>The markup name of the control to use instead.</summary>
    public string Successor { get; } = successor;

    /// <summary>Why, when stated.</summary>
    public string? Reason { get; } = reason;
}
