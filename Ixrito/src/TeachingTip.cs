/*
 * TeachingTip keeps the title, text and width, and holds at most one TipPopup at a time. ShowAt
 * hands a new popup to the anchor's scene with a callback, and that callback is where _popup is
 * cleared and Closed is raised. Hide closes through the scene, so it triggers the same callback.
 * On each Layout the popup places itself below its anchor, or above it when the bottom runs out,
 * then draws its shadow, card, arrow, title and ✕. A press recorded in OnPointerDown is checked in
 * OnClick to close the popup from its top-right corner.
 */
using System.ComponentModel;

using SkiaSharp;

namespace Ixrito;

/// <summary>A lightweight callout anchored to a control with a pointing arrow: a title, body text and an ✕; closes on Escape, light dismiss or ✕ and raises
/// <see cref="Closed"/>. Keep one instance and call <see cref="ShowAt"/>/<see cref="Hide"/> — it isn't owned by the scene.</summary>
public class TeachingTip
{
    [Description("Headline of the tip.")]
    public string Title { get; set; } = "";
    [Description("Body text (wraps).")]
    public string Text { get; set; } = "";
    [Description("Preferred width of the callout.")]
    public float Width { get; set; } = 280;
    [Description("True while the tip is showing.")]
    public bool IsOpen => _popup is not null;
    private TipPopup? _popup;

    [Description("Raised when the tip closes (✕, Escape, or light dismiss).")]
    public event Action? Closed;

    /// <summary>Shows the tip anchored just below <paramref name="anchor"/> (flipping above if space runs out), pointing at it.</summary>
    public void ShowAt(UiElement anchor)
    {
        // Does nothing when already open or when the anchor has no scene, so repeated calls never
        // stack popups.
        if (_popup is not null || anchor.Scene is not { } scene)
        {
            return;
        }
        _popup = new TipPopup(this, anchor);
        // The callback clears _popup before raising Closed, so handlers already see IsOpen as
        // false and may call ShowAt again.
        scene.OpenPopup(_popup, () => { _popup = null; Closed?.Invoke(); }, true);
    }

    /// <summary>Closes the tip if it's open.</summary>
    public void Hide()
    {
        if (_popup is { } popup)
        {
            // _popup isn't cleared here; that happens in the close callback passed in ShowAt.
            popup.Scene?.ClosePopup(popup);
        }
    }

    private sealed class TipPopup : Panel
    {
        private const float ArrowSize = 8;
        private const float Pad = 14;

        private readonly TeachingTip _owner;
        private readonly UiElement _anchor;
        private readonly TextBlock _body;
        private SKPoint _lastPress;
        private bool _pointsUp = true; // arrow on the top edge when the tip sits below its anchor

        public TipPopup(TeachingTip owner, UiElement anchor)
        {
            _owner = owner;
            _anchor = anchor;
            // The text is read once here, so changing Text while the tip is open doesn't update
            // the body.
            _body = new TextBlock { Text = owner.Text, FontSize = 13, IsHitTestVisible = false };
            Children.Add(_body);
        }

        protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

        /// <summary>
        /// The close zone is the rightmost 32 px, so with Bounds.Right at 380 it starts at X 348
        /// and covers the ✕ drawn at Right - 28.
        /// </summary>
        private float CloseZoneLeft => Bounds.Right - 32;

        protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

        protected internal override void OnClick()
        {
            if (_lastPress.X >= CloseZoneLeft && _lastPress.Y <= Bounds.Top + 34)
            {
                Scene?.ClosePopup(this);
            }
        }

        public override void Layout()
        {
            CornerRadius = Theme.Current.CornerRadius.Medium;
            float width = _owner.Width;
            float titleBand = 20;
            float bodyHeight = MathF.Max(titleBand, _body.Bounds.Height);
            // The 40 px covers the title band above the body, so a 36 px body gives 40 + 36 + 14 =
            // 90.
            float height = 40 /*top*/ + bodyHeight + Pad;

            SKRect screen = Scene?.Root?.Bounds ?? SKRect.Empty;
            // Centres on the anchor, kept 4 px inside the screen; Max keeps the range valid when
            // the tip is wider than the screen. On an 800 px screen, midX 780 with width 280 gives
            // 640, clamped to 516.
            float x = Math.Clamp(_anchor.Bounds.MidX - width / 2, screen.Left + 4, Math.Max(screen.Left + 4, screen.Right - 4 - width));
            // The 8 px leave room for the arrow, and the extra 2 px form a gap.
            float y = _anchor.Bounds.Bottom + 8 + 2;
            _pointsUp = true;
            if (y + height > screen.Bottom - 4)
            {
                y = _anchor.Bounds.Top - 8 - 2 - height;
                _pointsUp = false;
            }
            Place(SKRect.Create(x, y, width, height));
            // The body keeps its current height, and that same height was used above to size the
            // card.
            _body.ArrangeExact(SKRect.Create(x + Pad, y + 38, width - Pad * 2, _body.Bounds.Height));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            ThemeData theme = Theme.Current;
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, theme.Shadow.Flyout);
            base.OnDraw(canvas); // the rounded card (background + border)

            using var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true };
            // Kept 16 px from the card's ends so the arrow stays clear of the rounded corners.
            float arrowX = Math.Clamp(_anchor.Bounds.MidX, Bounds.Left + 16, Bounds.Right - 16);
            float edge = _pointsUp ? Bounds.Top : Bounds.Bottom;
            float tip = _pointsUp ? Bounds.Top - ArrowSize : Bounds.Bottom + ArrowSize;
            var arrow = new[] { new SKPoint(arrowX - ArrowSize, edge), new SKPoint(arrowX, tip), new SKPoint(arrowX + ArrowSize, edge) };
            canvas.DrawVertices(SKVertexMode.Triangles, arrow, [.. arrow.Select(_ => theme.Color.Surface)], fill);
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = theme.Color.Border, IsAntialias = true };
            // The border is stroked after the arrow fill, then the arrow's two slanted sides are
            // outlined.
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, stroke);
            canvas.DrawLine(arrow[0], arrow[1], stroke);
            canvas.DrawLine(arrow[1], arrow[2], stroke);

            using var titleFont = theme.Typography.Font(14.5f);
            using var titlePaint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            canvas.DrawText(_owner.Title, Bounds.Left + Pad, Bounds.Top + 26, SKTextAlign.Left, titleFont, titlePaint);
            IconRenderer.Draw(canvas, IconGlyph.Close, SKRect.Create(Bounds.Right - 28, Bounds.Top + 12, 14, 14), theme.Color.TextMuted, 1.5f);
        }
    }
}
