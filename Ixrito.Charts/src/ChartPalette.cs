using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>
/// The default series color cycle, shared by every chart type: blue, green, amber, rose,
/// violet, teal, pink, olive.
/// </summary>
public static class ChartPalette
{
    /// <summary>Blue, green, amber, rose, violet, teal, pink, olive — cycled by series index.</summary>
    [Description("Blue, green, amber, rose, violet, teal, pink, olive — cycled by series index.")]
    public static IReadOnlyList<SKColor> Default { get; } =
    [
        new(0xFF4A82F2), new(0xFF34B26B), new(0xFFE9A13B), new(0xFFE05C7A),
        new(0xFF9B6DF2), new(0xFF2FB5C4), new(0xFFD9739F), new(0xFF8FA04C),
    ];

    /// <summary>The palette color of a series index (wraps around the cycle).</summary>
    public static SKColor Color(int index) => Default[((index % Default.Count) + Default.Count) % Default.Count];
}
