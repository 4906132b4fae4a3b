using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Turns the map's design tones into concrete theme colors.
/// </summary>
public static class MapTones
{
    /// <summary>
    /// The water tone is <see cref="ColorTokens.Surface"/> pushed that far toward
    /// <see cref="ColorTokens.Border"/>.
    /// </summary>
    public const float WaterStep = 0.45f;

    /// <summary>
    /// Resolves a <see cref="MapTone"/> to a concrete color of the given theme. Callers pass an
    /// opacity in place of an extra palette entry:
    /// <code>MapTone.Accent.Resolve(theme, 0.34f)</code>
    /// A tone without a theme color resolves to transparent.
    /// </summary>
    public static SKColor Resolve(this MapTone tone, ThemeData theme, float opacity = 1f)
    {
        var c = theme.Color;
        // Water has no palette entry of its own, so it is mixed from each theme's Surface and
        // Border and follows whatever pair the theme defines.
        var color = tone switch
        {
            MapTone.AppBackground => c.AppBackground,
            MapTone.Water => Animation.Lerp(c.Surface, c.Border, WaterStep),
            MapTone.Surface => c.Surface,
            MapTone.Border => c.Border,
            MapTone.Text => c.Text,
            MapTone.TextMuted => c.TextMuted,
            MapTone.TextDisabled => c.TextDisabled,
            MapTone.Accent => c.Accent,
            MapTone.AccentText => c.AccentText,
            MapTone.Selection => c.Selection,
            MapTone.StatusPass => c.StatusPass,
            MapTone.StatusPassText => c.StatusPassText,
            MapTone.StatusWarnText => c.StatusWarnText,
            MapTone.StatusFail => c.StatusFail,
            MapTone.StatusNew => c.StatusNew,
            MapTone.StatusMismatch => c.StatusMismatch,
            _ => SKColors.Transparent,
        };

        // Opacity scales the tone's own alpha and is clamped to 0..1, so it can only fade a
        // colour, never strengthen it. For example, an opaque accent at 0.34 gives 255 × 0.34 =
        // 86.7, which rounds to alpha 87.
        return color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0f, 1f)));
    }
}

/// <summary>
/// How a polygon is drawn: a fill, a stroke, and a width in device pixels.
/// </summary>
public sealed record PolygonStyle
{
    /// <summary>
    /// The ground: <see cref="MapTone.Surface"/> filled and <see cref="MapTone.Border"/> stroked.
    /// </summary>
    public static PolygonStyle Ground { get; } = new();

    /// <summary>
    /// The county in which a marker is searching: a translucent accent fill under an accent
    /// stroke.
    /// </summary>
    public static PolygonStyle AreaCounty { get; } = new()
    {
        Fill = MapTone.Accent,
        FillOpacity = 0.34f,
        Stroke = MapTone.Accent,
        StrokeWidth = 1.2f,
    };

    /// <summary>
    /// The market an expansion target draws from: a fainter accent fill under a translucent
    /// accent stroke.
    /// </summary>
    public static PolygonStyle AreaMarket { get; } = new()
    {
        Fill = MapTone.Accent,
        FillOpacity = 0.16f,
        Stroke = MapTone.Accent,
        StrokeOpacity = 0.6f,
        StrokeWidth = 1f,
    };

    /// <summary>
    /// The coverage ring for the marker being inspected: no fill, and a dashed
    /// <see cref="MapTone.AccentText"/> hairline.
    /// </summary>
    public static PolygonStyle RadiusRing { get; } = new()
    {
        Fill = MapTone.None,
        Stroke = MapTone.AccentText,
        StrokeWidth = 1.5f,
        Dash = new[] { 6f, 4f },
    };

    /// <summary>
    /// These opacities go through Resolve, which clamps them, so values outside 0..1 act as 0 or 1.
    /// </summary>
    public MapTone Fill { get; init; } = MapTone.Surface;
    public float FillOpacity { get; init; } = 1f;
    public MapTone Stroke { get; init; } = MapTone.Border;
    public float StrokeOpacity { get; init; } = 1f;

    /// <summary>Device pixels.</summary>
    public float StrokeWidth { get; init; } = 0.7f;

    /// <summary>
    /// Null draws a solid stroke. Record equality compares this array by reference, so two styles
    /// with equal dash values built from separate arrays are unequal.
    /// </summary>
    public float[]? Dash { get; init; }
    public bool Hatched { get; init; }
}

/// <summary>
/// How a polyline is drawn: one tone, an optional casing, optional end markers, and an optional
/// dash.
/// </summary>
public sealed record LineStyle
{
    /// <summary>
    /// Roads: a faint disabled-text hairline that grows a little from zoom 10 on.
    /// </summary>
    public static LineStyle Road { get; } = new()
    {
        Stroke = MapTone.TextDisabled,
        Opacity = 0.55f,
        Width = 0.9f,
        WidthFromZoom10 = 1.4f,
    };

    /// <summary>The route: a corridor that is visibly one thing at any zoom.</summary>
    public static LineStyle Route => RouteStyle.Line;

    public MapTone Stroke { get; init; } = MapTone.TextDisabled;
    public float Opacity { get; init; } = 0.55f;

    /// <summary>Device pixels.</summary>
    public float Width { get; init; } = 0.9f;

    /// <summary>
    /// When <c>&gt; 0</c>, the width used at zoom 10 and above in place of <see cref="Width"/>.
    /// </summary>
    public float WidthFromZoom10 { get; init; }

    /// <summary>
    /// As with polygon dashes, equality compares this array by reference, not by its values.
    /// </summary>
    public float[]? Dash { get; init; }

    /// <summary>A stroke in a different tone drawn under the line, <see cref="CasingWidth"/> wide.</summary>
    public MapTone Casing { get; init; }
    public float CasingWidth { get; init; }

    /// <summary>Where the line ends get an endpoint mark. See <see cref="RouteStyle"/>.</summary>
    public LineEndMarker StartMarker { get; init; }
    public LineEndMarker EndMarker { get; init; }
    public float MarkerRadius { get; init; } = 5f;

    /// <summary>
    /// A WidthFromZoom10 of 0 or less turns the switch off. Otherwise zoom 10.0 already uses the
    /// wider width, so Road is 0.9 below zoom 10 and 1.4 from zoom 10 on.
    /// </summary>
    internal float WidthAt(double zoom) =>
        WidthFromZoom10 > 0f && zoom >= 10 ? WidthFromZoom10 : Width;
}

/// <summary>
/// The route's draw vocabulary: the accent stroke on an app-background casing, and two endpoint
/// marks distinguished by <em>shape</em>, so the origin and the destination can be told apart.
///
/// Width 4 against casing 7: a valued trace, not a heavy highway.
/// </summary>
public static class RouteStyle
{
    /// <summary>
    /// The values below are constants, fixed at compile time, so declaring this line above them
    /// still reads 4, 7 and 5 rather than zeros.
    /// </summary>
    public static LineStyle Line { get; } = new()
    {
        Stroke = MapTone.Accent,
        Opacity = 1f,
        Width = RouteStyle.Width,
        Casing = MapTone.AppBackground,
        CasingWidth = RouteStyle.CasingWidth,
        StartMarker = Start,
        EndMarker = End,
        MarkerRadius = RouteStyle.MarkerRadius,
    };

    /// <summary>Device pixels.</summary>
    public const float Width = 4f;

    /// <summary>
    /// A casing of 7 under a width of 4 leaves 1.5 px of casing showing on each side.
    /// </summary>
    public const float CasingWidth = 7f;

    public const float MarkerRadius = 5f;

    public const float RingStroke = 2f;

    public const float DotEdge = 1.5f;

    public const MapTone Stroke = MapTone.Accent;
    public const MapTone Casing = MapTone.AppBackground;

    /// <summary>The mark every route starts at.</summary>
    public const LineEndMarker Start = LineEndMarker.Ring;

    /// <summary>The mark every route ends at.</summary>
    public const LineEndMarker End = LineEndMarker.Dot;
}

/// <summary>
/// One labelled value a map feature shows.
/// </summary>
public sealed record MapField(string Label, string Value, bool Mono = false);

/// <summary>
/// One legend row: the <paramref name="Glyph"/> drawn, the <paramref name="Tone"/> it is drawn
/// at, and the <paramref name="Text"/> beside it.
/// </summary>
public sealed record MapLegendRow(MapLegendGlyph Glyph, MapTone Tone, string Text);
