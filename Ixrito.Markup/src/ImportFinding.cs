namespace Ixrito.Markup;

/// <summary>Something an import hit that the caller should know about.</summary>
public sealed record ImportFinding(FindingLevel Level, string Where, string Message)
{
    /// <summary>
    /// Invariant lowercasing keeps the level prefix the same under every culture.
    /// </summary>
    public override string ToString() => $"{Level.ToString().ToLowerInvariant()}: {Where} — {Message}";
}
