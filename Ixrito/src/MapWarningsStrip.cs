using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The strip below a map that lists every <see cref="MapWarning"/> its
/// source declares: a head with the title, summary, provenance and a count
/// pill coloured by the worst severity, then one row per warning. Clicking a
/// row recentres the map on what it names.
/// </summary>
public class MapWarningsStrip : UiElement
{
    /// <summary>The height of the head.</summary>
    public const float HeadHeight = 38f;

    /// <summary>A warning's own row.</summary>
    public const float RowHeight = 30f;

    /// <summary>The height of the note line below the rows.</summary>
    public const float NoteHeight = 32f;

    public const float PadX = 12f;
    public const float Gap = 10f;
    public const float HeadGap = 12f;
    public const float FontSize = 12f;
    public const float MetaFontSize = 11f;
    public const float DotSize = 8f;
    public const float PillHeight = 22f;
    public const float PillPadX = 8f;
    public const float PillGap = 6f;

    private SKPoint? _pointer;

    /// <summary>The count's noun at one.</summary>
    public string One { get; set; } = "warning";

    /// <summary>The count's noun otherwise.</summary>
    public string Many { get; set; } = "warnings";

    public MapWarningsStrip()
    {
        IsFocusable = false;
        // The height starts at zero; Layout sets it from StripHeight.
        Bounds = SKRect.Create(0, 0, 600, 0);
    }

    /// <summary>The map whose warnings this strip writes out. A row's
    /// activation recentres it; a strip without a map only prints.</summary>
    public MapView Map { get; set; }

    /// <summary>Where this strip gets the warnings it prints. Nothing
    /// separate is stored — <see cref="Warnings"/> reads it live.</summary>
    public IMapWarnings Source { get; set; }

    /// <summary>The warnings on display, in the source's order.</summary>
    public IReadOnlyList<MapWarning> Warnings => Source?.Warnings ?? [];

    /// <summary>Whether the strip is there at all — there is at least one
    /// warning.</summary>
    public bool IsShown => Warnings.Count > 0;

    /// <summary>The head's leading label, drawn bold.</summary>
    public string Title { get; set; }

    /// <summary>The head's second label, drawn monospaced after the
    /// title.</summary>
    public string Summary { get; set; }

    /// <summary>The head's third label, drawn muted after the
    /// summary.</summary>
    public string Provenance { get; set; }

    /// <summary>An extra line under the rows; when empty the strip pays no
    /// row for it.</summary>
    public string Note { get; set; }

    /// <summary>Notified with the warning whose row was activated, after the
    /// map has responded, whether or not <see cref="Map"/> is set.</summary>
    public event Action<MapWarning> WarningClicked;

    /// <summary><c>"12 warnings"</c>, singular at one.</summary>
    public string CountText {
        get {
            int n = Warnings.Count;
            // With One="warning", a count of 1 gives "1 warning" and 0 or 12 give "0 warnings" and
            // "12 warnings"; the number follows the current culture.
            return $"{n.ToString(CultureInfo.CurrentCulture)} {(n == 1 ? One : Many)}";
        }
    }

    /// <summary>The worst severity on display, or
    /// <see cref="MapWarningSeverity.Info"/> when there is none.</summary>
    public MapWarningSeverity WorstSeverity => Warnings.Count == 0 ? MapWarningSeverity.Info : Warnings.Max(w => w.Severity);

    /// <summary>The strip's height: the head, then every row, then the note.</summary>
    public float StripHeight => !IsShown ? 0 : HeadHeight + Warnings.Count * RowHeight + (string.IsNullOrWhiteSpace(Note) ? 0 : NoteHeight);

    /// <summary>The head's own band; empty when the strip is not shown.</summary>
    public SKRect HeadBounds => SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, IsShown ? HeadHeight : 0);

    /// <summary>One warning's own row, beneath the head.</summary>
    public SKRect RowBounds(int index) => SKRect.Create(Bounds.Left, Bounds.Top + HeadHeight + index * RowHeight, Bounds.Width, RowHeight);

    /// <summary>The warning row at <paramref name="p"/>, or
    /// <see langword="-1"/> for the head, the band below the last row, or
    /// anywhere off the strip.</summary>
    public int RowAt(SKPoint p)
    {
        // Checking Bounds first also rejects rows that lie outside a height the strip was given by
        // something else.
        if (!IsShown || !Bounds.Contains(p)) return -1;
        for (int i = 0; i < Warnings.Count; i++)
        {
            if (RowBounds(i).Contains(p)) return i;
        }
        return -1;
    }

    /// <summary>The severity's colour under <paramref name="theme"/>.</summary>
    public static SKColor ColorOf(MapWarningSeverity severity, ThemeData theme)
        => MapTones.Resolve(MapWarning.ToneOf(severity), theme, 1f);

    /// <summary>Recentres the map on what a row names and tells listeners
    /// about it.</summary>
    public void Activate(MapWarning warning)
    {
        // The map is asked first so listeners see it already recentred.
        Map?.FocusFeature(warning.FeatureId, warning.At, warning.Zoom, warning.Kind);
        WarningClicked?.Invoke(warning);
    }

    public override void Layout()
    {
        // A parked strip keeps the bounds it was given instead of sizing itself.
        if (!IsParked) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, StripHeight));
        // Hidden strips stop taking pointer input, so they cannot catch clicks over an empty band.
        IsHitTestVisible = IsShown;
        base.Layout();
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // The position is kept so OnDraw can pick the hovered row.
        _pointer = e.Position;
        int i = RowAt(e.Position);
        Cursor = i < 0 ? CursorType.Arrow : CursorType.Pointer;
        // The tooltip carries the full text, which a row may have elided.
        Tooltip = i < 0 ? null : Warnings[i].Text;
    }

    protected internal override void OnPointerLeave()
    {
        _pointer = null;
        Tooltip = null;
    }

    protected internal override void OnPointerUp(PointerEvent e)
    {
        if (e.Button != PointerButton.Left) return;
        int i = RowAt(e.Position);
        if (i >= 0) Activate(Warnings[i]);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // A zero height can come from a parked strip even when warnings exist.
        if (!IsShown || Bounds.Height <= 0) return;
        var theme = Theme.Current;
        canvas.Save();
        try
        {
            // The clip keeps long text and hover fills from painting past the strip.
            canvas.ClipRect(Bounds, SKClipOperation.Intersect);
            using (var fill = new SKPaint { Color = theme.Color.Surface })
                canvas.DrawRect(Bounds, fill);
            using var rule = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
            // The half-pixel offset centres the 1px line on a pixel row so it renders crisp.
            canvas.DrawLine(Bounds.Left, Bounds.Top + 0.5f, Bounds.Right, Bounds.Top + 0.5f, rule);
            using var font = theme.Typography.Font(FontSize);
            using var bold = theme.Typography.SemiBoldFont(FontSize);
            using var mono = theme.Typography.MonoFont(FontSize);
            using var meta = theme.Typography.Font(MetaFontSize);
            using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            using var muted = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            DrawHead(canvas, theme, rule, font, bold, mono, meta, ink, muted);
            var warnings = Warnings;
            for (int i = 0; i < warnings.Count; i++)
                DrawRow(canvas, theme, warnings[i], RowBounds(i), rule, font, meta, ink, muted);
            if (!string.IsNullOrWhiteSpace(Note))
            {
                // The note sits directly under the last row, matching the height StripHeight
                // reserves for it.
                float noteTop = Bounds.Top + HeadHeight + warnings.Count * RowHeight;
                string line = TextElide.Fit(Note, meta, Math.Max(0, Bounds.Width - PadX * 2)) ?? "";
                canvas.DrawText(line, Bounds.Left + PadX, Baseline(meta, noteTop, NoteHeight), SKTextAlign.Left, meta, muted);
            }
        }
        finally { canvas.Restore(); }
    }

    /// <summary>
    /// Ascent is negative in Skia, so subtracting half of ascent plus descent centres the glyphs
    /// vertically in the band.
    /// </summary>
    private static float Baseline(SKFont f, float top, float height) => top + height / 2f - (f.Metrics.Ascent + f.Metrics.Descent) / 2f;

    /// <summary>The head: its bottom rule, the count pill at the right edge
    /// with a dot in the worst severity's colour, and the title, summary and
    /// provenance from the left. Provenance is dropped first and the summary
    /// next when they do not fit before the pill; the title is elided.</summary>
    private void DrawHead(SKCanvas canvas, ThemeData theme, SKPaint rule, SKFont font, SKFont bold, SKFont mono, SKFont meta, SKPaint ink, SKPaint muted)
    {
        var head = HeadBounds;
        canvas.DrawLine(head.Left, head.Bottom - 0.5f, head.Right, head.Bottom - 0.5f, rule);

        string count = CountText;
        // The pill is laid out right to left: its width is PillHeight for the dot area and rounded
        // ends, plus the text, plus right padding.
        float pillW = PillHeight + meta.MeasureText(count) + PillPadX;
        var pill = SKRect.Create(head.Right - PadX - pillW, head.MidY - PillHeight / 2f, pillW, PillHeight);
        using (var border = new SKPaint { Color = theme.Color.Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
            canvas.DrawRoundRect(new SKRect(pill.Left + 0.5f, pill.Top + 0.5f, pill.Right - 0.5f, pill.Bottom - 0.5f), PillHeight / 2f, PillHeight / 2f, border);
        using (var dot = new SKPaint { Color = ColorOf(WorstSeverity, theme), IsAntialias = true })
            canvas.DrawCircle(pill.Left + PillPadX + DotSize / 2f, pill.MidY, DotSize / 2f, dot);
        canvas.DrawText(count, pill.Left + PillPadX + DotSize + PillGap, Baseline(meta, pill.Top, PillHeight), SKTextAlign.Left, meta, ink);

        float x = head.Left + PadX;
        // Room may be negative when the pill is wide; the Math.Max below keeps the elide width at
        // zero.
        float room = pill.Left - HeadGap - x;
        string title = Title ?? "";
        string summary = Summary ?? "";
        string provenance = Provenance ?? "";
        float titleW = Measure(title, bold);
        float summaryW = Measure(summary, mono);
        float provenanceW = Measure(provenance, font);

        // Empty labels add no gap, so a missing summary does not leave a hole before the
        // provenance.
        float Total(bool withSummary, bool withProvenance)
            => titleW
               + (withSummary && summaryW > 0 ? HeadGap + summaryW : 0)
               + (withProvenance && provenanceW > 0 ? HeadGap + provenanceW : 0);

        bool showSummary = summaryW > 0;
        bool showProvenance = provenanceW > 0;
        // Provenance is dropped before summary; the title is never dropped, only elided below.
        if (Total(showSummary, showProvenance) > room) showProvenance = false;
        if (Total(showSummary, showProvenance) > room) showSummary = false;

        float ty = Baseline(font, head.Top, HeadHeight);
        if (title.Length > 0)
        {
            // The title is elided to the whole room even if the summary and provenance were
            // dropped to make it fit.
            string fitted = TextElide.Fit(title, bold, Math.Max(0, room)) ?? "";
            canvas.DrawText(fitted, x, ty, SKTextAlign.Left, bold, ink);
            x += bold.MeasureText(fitted) + HeadGap;
        }

        if (showSummary)
        {
            canvas.DrawText(summary, x, ty, SKTextAlign.Left, mono, ink);
            x += summaryW + HeadGap;
        }

        if (showProvenance)
        {
            canvas.DrawText(provenance, x, ty, SKTextAlign.Left, font, muted);
        }
    }

    private void DrawRow(SKCanvas canvas, ThemeData theme, MapWarning warning, SKRect row, SKPaint rule, SKFont font, SKFont meta, SKPaint ink, SKPaint muted)
    {
        // The hover fill needs both a recorded pointer and IsHovered, so a stale position left
        // after leaving does not keep a row lit.
        if (_pointer is { } p && IsHovered && row.Contains(p))
        {
            using var hover = new SKPaint { Color = theme.Color.SurfaceHover };
            canvas.DrawRect(row, hover);
        }
        canvas.DrawLine(row.Left, row.Bottom - 0.5f, row.Right, row.Bottom - 0.5f, rule);

        // The glyph carries the severity's colour; the finding itself is in
        // the plain text colour.
        var colour = ColorOf(warning.Severity, theme);
        var box = SKRect.Create(row.Left + PadX, row.MidY - DotSize / 2, DotSize, DotSize);
        DrawGlyph(canvas, warning.Glyph, colour, box);
        // The source, when there is one, leads the navigation arrow at the
        // right edge; otherwise the arrow stands alone.
        string source = warning.Source;
        // An empty source is treated like null, leaving only the arrow.
        string sourceText = source is not null && source.Length > 0 ? source + " ›" : "›";
        float sourceW = meta.MeasureText(sourceText);
        canvas.DrawText(sourceText, row.Right - PadX - sourceW, Baseline(meta, row.Top, RowHeight), SKTextAlign.Left, meta, muted);
        float textLeft = box.Right + Gap;
        // The source is drawn first so the text's width can be what remains between the glyph and
        // the source.
        string text = TextElide.Fit(warning.Text, font, Math.Max(0, row.Right - PadX - sourceW - Gap - textLeft)) ?? "";
        canvas.DrawText(text, textLeft, Baseline(font, row.Top, RowHeight), SKTextAlign.Left, font, ink);
    }

    /// <summary>One legend mark, the width of its box, in <paramref name="color"/>.</summary>
    private static void DrawGlyph(SKCanvas canvas, MapLegendGlyph glyph, SKColor color, SKRect box)
    {
        using var fill = new SKPaint { Color = color, IsAntialias = true };
        using var stroke = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
        var center = new SKPoint(box.MidX, box.MidY);
        float r = box.Width / 2f;
        switch (glyph)
        {
            case MapLegendGlyph.HollowDot:
            case MapLegendGlyph.DashedDot:
                // The radius is pulled in by half the 1.5px stroke so the outline stays inside the
                // box.
                canvas.DrawCircle(center, r - 0.75f, stroke);
                break;
            case MapLegendGlyph.Swatch:
            case MapLegendGlyph.Square:
                canvas.DrawRoundRect(box, 2, 2, fill);
                break;
            case MapLegendGlyph.Diamond:
                {
                    using var diamond = new SKPath();
                    // The diamond reaches one pixel past the box on each side so it looks as large
                    // as the round marks.
                    diamond.MoveTo(center.X, center.Y - r - 1f);
                    diamond.LineTo(center.X + r + 1f, center.Y);
                    diamond.LineTo(center.X, center.Y + r + 1f);
                    diamond.LineTo(center.X - r - 1f, center.Y);
                    diamond.Close();
                    canvas.DrawPath(diamond, fill);
                    break;
                }
            case MapLegendGlyph.Line:
            case MapLegendGlyph.DottedLine:
                // Line glyphs reuse the stroke paint with a thicker, rounded stroke; the paint is
                // not used again after this.
                stroke.StrokeWidth = 3f;
                stroke.StrokeCap = SKStrokeCap.Round;
                canvas.DrawLine(box.Left, center.Y, box.Right, center.Y, stroke);
                break;
            default:
                canvas.DrawCircle(center, r, fill);
                break;
        }
    }

    /// <summary>
    /// Empty strings measure as zero so Total can treat a zero width as an absent label.
    /// </summary>
    internal static float Measure(string s, SKFont f) => s.Length == 0 ? 0 : f.MeasureText(s);
}
