namespace Ixrito;

/// <summary>
/// A folding region expressed as 0-based line indices.
/// Folding <c>StartLine</c> collapses lines in <c>(StartLine, EndLine]</c> — the header line stays visible.
/// </summary>
public readonly record struct FoldRegion(int StartLine, int EndLine, char Open)
{
    public int HiddenLines => Math.Max(0, EndLine - StartLine);

    /// <summary>
    /// Any opener but '[' closes with '}'.
    /// </summary>
    public char Close => Open == '[' ? ']' : '}';
}
