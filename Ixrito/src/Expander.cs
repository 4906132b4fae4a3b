using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A collapsible section: a header that toggles, and one element below it
/// that appears when the section is open.
/// </summary>
/// <remarks>
/// Placement and scroll inside belong to whatever list holds the section.
/// </remarks>
public class Expander : UiElement, IMarkupChildren
{
    private const float ContentGap = 6;

    private readonly ExpanderHeader _header;
    private UiElement? _content;
    private bool _isExpanded;
    /// <summary>
    /// -1 marks that no frame has run yet, so the first Update snaps to the target instead of
    /// animating from closed; Reveal clamps it to 0 for readers.
    /// </summary>
    private float _reveal = -1;

    /// <inheritdoc />
    public IEnumerable<UiElement> MarkupChildren
    {
        get
        {
            if (_content != null)
            {
                yield return _content;
            }
        }
    }

    /// <inheritdoc />
    public void AddMarkupChild(UiElement child)
    {
        if (_content != null)
        {
            throw new InvalidOperationException("An Expander holds one content element; a second child has nowhere to go.");
        }
        Content = child;
    }

    /// <summary>
    /// The header's two styles.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>Card</c>: a leading chevron at <c>(14, H/2)</c>, pointing right
    /// when collapsed and down when open, then the
    /// <see cref="Expander.Header"/> text at 15 px from <c>x=51</c> when
    /// a <see cref="Expander.Glyph"/> is set (that glyph drawn 14 px at
    /// <c>x=29</c>) or from <c>x=28</c> when not. Nothing trails.
    /// </para>
    /// <para>
    /// <c>SectionLabel</c>: an optional <see cref="Expander.Glyph"/>
    /// (16 px, 8 px gap) at the left edge, then the header text uppercased
    /// in bold 11 px with 1.2 px tracking, no surface, and a trailing
    /// chevron 14 px wide at the right edge that turns half a turn as the
    /// section opens.
    /// </para>
    /// <para>
    /// Both styles: hover and disabled fills paint over a <c>Card</c> header
    /// always and over a <c>SectionLabel</c> header as a plain rectangle.
    /// </para>
    /// </remarks>
    [Description("Card: leading chevron, the glyph when set, and title (default). SectionLabel: glyph + 11/600 uppercase muted label at the left edge, no surface, trailing chevron — the main-view blade's sections.")]
    public ExpanderHeaderStyle HeaderStyle { get; set; }

    /// <summary>
    /// A leading glyph before the header's label, muted. <c>Card</c>: 14 px,
    /// 8 after the chevron. <c>SectionLabel</c>: 16 px at the left edge.
    /// </summary>
    [Description("A leading glyph before the header's label, muted. Card: 14 px, 8 after the chevron. SectionLabel: 16 px at the left edge.")]
    public IconGlyph Glyph { get; set; }

    /// <summary>The header label's Left coordinate.</summary>
    public float HeaderLabelLeft => HeaderStyle == ExpanderHeaderStyle.SectionLabel
        ? Bounds.Left + (Glyph == IconGlyph.None ? 0f : SectionLabelMeasures.GlyphSize + SectionLabelMeasures.GlyphGap)
        : Bounds.Left + (Glyph == IconGlyph.None
            ? CardMeasures.TitleLeft
            : CardMeasures.GlyphLeft + CardMeasures.GlyphSize + CardMeasures.Gap);

    /// <summary>The leading glyph's rect, or empty when no glyph is set.</summary>
    public SKRect HeaderGlyphBounds => Glyph == IconGlyph.None
        ? SKRect.Empty
        : HeaderStyle == ExpanderHeaderStyle.SectionLabel
            ? SKRect.Create(Bounds.Left, Bounds.Top + ((HeaderHeight - SectionLabelMeasures.GlyphSize) / 2f),
                SectionLabelMeasures.GlyphSize, SectionLabelMeasures.GlyphSize)
            : SKRect.Create(Bounds.Left + CardMeasures.GlyphLeft,
                Bounds.Top + ((HeaderHeight - CardMeasures.GlyphSize) / 2f),
                CardMeasures.GlyphSize, CardMeasures.GlyphSize);

    /// <summary>The trailing chevron's rect in the <c>SectionLabel</c> style.</summary>
    public SKRect HeaderChevronBounds => SKRect.Create(
        Bounds.Right - SectionLabelMeasures.ChevronSize,
        Bounds.Top + ((HeaderHeight - SectionLabelMeasures.ChevronSize) / 2f),
        SectionLabelMeasures.ChevronSize, SectionLabelMeasures.ChevronSize);

    /// <summary>The text the header draws: <see cref="Expander.Header"/> as
    /// given in the <c>Card</c> style, uppercased in the
    /// <c>SectionLabel</c> style.</summary>
    public string HeaderText => HeaderStyle == ExpanderHeaderStyle.SectionLabel
        ? Header.ToUpper(CultureInfo.CurrentCulture)
        : Header;

    /// <summary>
    /// Constants defining the <c>Card</c> chevron, glyph and label
    /// layout.
    /// </summary>
    public static class CardMeasures
    {
        /// <summary>The chevron glyph's center.</summary>
        public const float ChevronCenter = 14;

        /// <summary>The chevron glyph's side.</summary>
        public const float ChevronSize = 14;

        /// <summary>The leading glyph's side.</summary>
        public const float GlyphSize = 14;

        /// <summary>Gap between the leading glyph and the label.</summary>
        public const float Gap = 8;

        /// <summary>The label's Left when no glyph is set.</summary>
        public const float TitleLeft = 28;

        /// <summary>The leading glyph's Left — right after the chevron.</summary>
        public const float GlyphLeft = ChevronCenter + (ChevronSize / 2f) + Gap;
    }

    /// <summary>
    /// Constants defining the <c>SectionLabel</c> glyph, label and chevron layout.
    /// </summary>
    public static class SectionLabelMeasures
    {
        /// <summary>The leading glyph's side — 16 px at the left edge when a
        /// glyph is set.</summary>
        public const float GlyphSize = 16;

        /// <summary>Gap between the leading glyph and the label.</summary>
        public const float GlyphGap = 8;

        /// <summary>The chevron glyph's side.</summary>
        public const float ChevronSize = 14;

        /// <summary>The label's font size.</summary>
        public const float FontSize = 11;

        /// <summary>The uppercased label's trailing character offset.</summary>
        public const float Tracking = 1.2f;
    }

    /// <summary>
    /// Text shown in the always-visible header row.
    /// </summary>
    [Description("Text shown in the always-visible header row.")]
    public string Header { get; set; } = "";

    /// <summary>
    /// The header row's height.
    /// </summary>
    [Description("Height of the header row.")]
    public float HeaderHeight { get; set; } = 32;

    /// <summary>
    /// Draw the header's own rounded surface at rest. Off for sections inside
    /// a pane that is already a surface (the main-view blades). Hover and
    /// disabled fills paint either way.
    /// </summary>
    [Description("Draw the header's own rounded surface at rest. Off for sections inside a pane that is already a surface (the main-view blade). Hover and disabled fills paint either way.")]
    public bool Frame { get; set; } = true;

    /// <summary>
    /// Creates a collapsed section whose header toggles it when pressed.
    /// </summary>
    public Expander()
    {
        _header = new ExpanderHeader(this);
        Children.Add(_header);
    }

    /// <summary>Whether the content is shown. Raises
    /// <see cref="ExpandedChanged"/>.</summary>
    [Description("Whether the content is shown. Raises ExpandedChanged.")]
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the same value raises no event and leaves the children untouched.
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            SyncChildren();
            ExpandedChanged?.Invoke(value);
        }
    }

    /// <summary>The collapsible element below the header. Setting this
    /// replaces the previous content and rebuilds the children list.</summary>
    [Description("The collapsible element below the header.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            _content = value;
            SyncChildren();
        }
    }

    /// <summary>Raised when <see cref="IsExpanded"/> changes, with the new value.</summary>
    [Description("Raised when IsExpanded changes, with the new value.")]
    public event Action<bool>? ExpandedChanged;

    /// <summary>How far the section is open, from 0 (collapsed) to 1 (open).</summary>
    public float Reveal => MathF.Max(0f, _reveal);

    private void SyncChildren()
    {
        // Content stays a child while the collapse animation runs (reveal above 0), so it keeps
        // laying out and drawing until the section is fully shut.
        var wantContent = _content != null && (_isExpanded || _reveal > 0f);
        var hasContent = Children.Count > 1;
        // Skips the rebuild when the child list already matches, including the case where Content
        // was swapped for a different element while shown.
        if (wantContent == hasContent && (!wantContent || Children[1] == _content))
        {
            return;
        }
        // Rebuilding from scratch keeps the header at index 0 and the content, when present, at
        // index 1, which the check above relies on.
        Children.Clear();
        Children.Add(_header);
        if (wantContent)
        {
            Children.Add(_content!);
        }
    }

    /// <inheritdoc />
    public override void Update(float deltaSeconds)
    {
        var target = _isExpanded ? 1f : 0f;
        // On the first frame _reveal jumps straight to the target, so a section created open shows
        // fully open without a sliding start.
        _reveal = _reveal < 0f ? target : Animation.Approach(_reveal, target, deltaSeconds, Theme.Current.Motion.Pane);
        // Approach nears the target without landing on it; within 0.001 it snaps so the reveal
        // settles at exactly 0 or 1 and the content can leave the children.
        if (MathF.Abs(_reveal - target) < 0.001f)
        {
            _reveal = target;
        }
        // Runs after the reveal moves so that content dropped on reaching 0 stops updating in this
        // same frame.
        SyncChildren();
        base.Update(deltaSeconds);
    }

    /// <inheritdoc />
    public override void Layout()
    {
        // Header top; content below revealed by reveal fraction.
        _header.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, HeaderHeight));
        if (_reveal > 0f && _content != null)
        {
            // The content keeps its own measured height; only the section's own height shrinks, so
            // the content is not squashed during the animation.
            _content.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top + HeaderHeight + ContentGap, Bounds.Width, _content.Bounds.Height));
        }
        base.Layout();
        // Height scales gap and content together by the reveal, e.g. header 32, content 100,
        // reveal 0.5 gives 32 + (6 + 100) × 0.5 = 85.
        var currentHeight = HeaderHeight + (_reveal > 0f && _content != null ? (ContentGap + _content.Bounds.Height) * _reveal : 0f);
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, currentHeight));
    }

    /// <inheritdoc />
    public override void Draw(SKCanvas canvas)
    {
        // Returns only when both sides are zero or less; a zero-width but tall section still
        // draws.
        if (Bounds.Width <= 0 && Bounds.Height <= 0)
        {
            return;
        }
        OnDraw(canvas);
        _header.Draw(canvas);
        if (_reveal > 0f && _content != null)
        {
            // The content is clipped to the revealed strip.
            canvas.Save();
            // Bounds already holds the partial height from Layout, so this clip cuts off the part
            // of the content still hidden.
            canvas.ClipRect(Bounds);
            _content.Draw(canvas);
            canvas.Restore();
        }
    }

    /// <inheritdoc />
    protected override void OnDraw(SKCanvas canvas)
    {
        // The container draws nothing of its own; the header draws its surface.
    }

    /// <inheritdoc />
    public override UiElement? FindElementAt(SKPoint point) =>
        Bounds.Contains(point.X, point.Y)
            ? base.FindElementAt(point)
            : null;

    private sealed class ExpanderHeader : UiElement
    {
        private readonly Expander _owner;

        public ExpanderHeader(Expander owner) => _owner = owner;

        /// <summary>
        /// Any click on the header flips the state; IsExpanded raises ExpandedChanged.
        /// </summary>
        protected internal override void OnClick() => _owner.IsExpanded = !_owner.IsExpanded;

        protected override void OnDraw(SKCanvas canvas)
        {
            if (_owner.HeaderStyle == ExpanderHeaderStyle.SectionLabel)
            {
                DrawSectionLabel(canvas);
                return;
            }
            var theme = Theme.Current;
            var enabled = IsEffectivelyEnabled;
            DrawFill(canvas, _owner.Frame);
            using var chevronPaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, StrokeCap = SKStrokeCap.Round, Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled, IsAntialias = true };
            var x = Bounds.Left + CardMeasures.ChevronCenter;
            var y = Bounds.MidY;
            canvas.Save();
            // The chevron is drawn pointing right and turns a quarter turn with the reveal,
            // pointing down when fully open.
            canvas.RotateDegrees(_owner.Reveal * 90f, x, y);
            canvas.DrawLine(x - 2f, y - 4f, x + 2f, y, chevronPaint);
            canvas.DrawLine(x + 2f, y, x - 2f, y + 4f, chevronPaint);
            canvas.Restore();
            if (_owner.Glyph != IconGlyph.None)
            {
                IconRenderer.Draw(canvas, _owner.Glyph, _owner.HeaderGlyphBounds, chevronPaint.Color, 1.6f);
            }
            using var font = theme.Typography.Font(15);
            using var textPaint = new SKPaint { Color = enabled ? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };
            // Ascent is negative in SkiaSharp, so this puts the middle of the text's height on the
            // header's vertical center.
            var baseline = Bounds.MidY - ((font.Metrics.Ascent + font.Metrics.Descent) / 2f);
            canvas.DrawText(_owner.Header, _owner.HeaderLabelLeft, baseline, SKTextAlign.Left, font, textPaint);
        }

        private void DrawFill(SKCanvas canvas, bool framed)
        {
            var theme = Theme.Current;
            // Disabled wins over hover; when enabled and not hovered, an unframed header draws no
            // fill.
            var fill = IsEffectivelyEnabled
                ? (IsHovered
                    ? theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover)
                    : framed ? (SKColor?)theme.Color.Surface : null)
                : theme.Color.ControlDisabled;
            if (!fill.HasValue)
            {
                return;
            }
            using var fillPaint = new SKPaint { Color = fill.Value, IsAntialias = true };
            if (framed)
            {
                canvas.DrawRoundRect(Bounds, 6f, 6f, fillPaint);
            }
            else
            {
                canvas.DrawRect(Bounds, fillPaint);
            }
        }

        private void DrawSectionLabel(SKCanvas canvas)
        {
            var theme = Theme.Current;
            DrawFill(canvas, false);
            var color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
            if (_owner.Glyph != IconGlyph.None)
            {
                IconRenderer.Draw(canvas, _owner.Glyph, _owner.HeaderGlyphBounds, color, 1.6f);
            }
            using var font = theme.Typography.BoldFont(SectionLabelMeasures.FontSize);
            using var textPaint = new SKPaint { Color = color, IsAntialias = true };
            var baseline = Bounds.MidY - ((font.Metrics.Ascent + font.Metrics.Descent) / 2f);
            var chevron = _owner.HeaderChevronBounds;
            // Leaves 8 px between the label and the trailing chevron; with no room the label draws
            // empty instead of being squeezed.
            var available = chevron.Left - 8f - _owner.HeaderLabelLeft;
            var text = available > 0f ? TextElide.Fit(_owner.HeaderText, font, available) ?? "" : "";
            var x = _owner.HeaderLabelLeft;
            // Steps by text element so tracking goes between whole user-visible characters rather
            // than splitting surrogate pairs or combining marks.
            var elements = StringInfo.GetTextElementEnumerator(text);
            while (elements.MoveNext())
            {
                var displayed = (string)elements.Current;
                GlyphFallback.Draw(canvas, displayed, x, baseline, SKTextAlign.Left, font, textPaint);
                // Tracking is added after every element, so the elided width measured without
                // tracking can run past the limit by 1.2 px per character.
                x += GlyphFallback.Measure(displayed, font) + SectionLabelMeasures.Tracking;
            }
            using var chevronPaint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, StrokeCap = SKStrokeCap.Round, Color = color, IsAntialias = true };
            var centerX = chevron.MidX;
            var centerY = chevron.MidY;
            canvas.Save();
            // The chevron is drawn pointing down and turns half a turn, pointing up when open.
            canvas.RotateDegrees(_owner.Reveal * 180f, centerX, centerY);
            canvas.DrawLine(centerX - 4f, centerY - 2f, centerX, centerY + 2f, chevronPaint);
            canvas.DrawLine(centerX, centerY + 2f, centerX + 4f, centerY - 2f, chevronPaint);
            canvas.Restore();
        }
    }
}
