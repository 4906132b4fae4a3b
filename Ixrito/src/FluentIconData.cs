namespace Ixrito;

/// <summary>
/// Vector path data (SVG path syntax in a Box-by-Box design space) for glyphs the icon font
/// does not supply. No path art ships with this build, so the table is empty and the renderer
/// falls through to its hand-built strokes.
/// </summary>
public static class FluentIconData
{
    public static IReadOnlyDictionary<IconGlyph, (float Box, string Data)> Paths { get; } =
        new Dictionary<IconGlyph, (float Box, string Data)>();
}
