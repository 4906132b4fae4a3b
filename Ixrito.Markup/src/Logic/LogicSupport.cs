namespace Ixrito.Markup.Logic;

/// <summary>Whether the markup can run, and if not, the reason why.</summary>
public readonly record struct LogicSupport(bool Runnable, string? Reason)
{
    /// <summary>
    /// Runnable results carry a null Reason.
    /// </summary>
    public static readonly LogicSupport Yes = new(true, null);
    /// <summary>
    /// The reason is stored as given, unchecked.
    /// </summary>
    public static LogicSupport No(string reason) => new(false, reason);
}
