/*
 * Keeps at most one toast per scene: a static dictionary maps each scene to its visible ToastView,
 * Show closes any existing entry before opening a new popup, and the popup's close callback
 * removes the entry. The view counts its remaining seconds down in Update and closes itself at
 * zero. Any click also closes it, first invoking the action callback when the press landed over
 * the action text at the right edge. Layout sizes the pill to fit the message, the optional
 * severity glyph and the action text, capped at the window width less 40, and centers it 24 px
 * above the window bottom.
 */
using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// Transient in-app message that surfaces over the whole window, bottom-center, dismissing
    /// itself after a few seconds. Use for low-stakes confirmation
    /// ("Copied to clipboard") — persistent notifications belong to <see cref="InfoBar"/>, which
    /// sits in the document flow.
    /// </summary>
    public static class Toast
    {
        /// <summary>Shows <paramref name="message"/> at the bottom of the scene's window.</summary>
        /// <param name="actionText">Optional trailing link (e.g. "Undo").</param>
        /// <param name="onAction">Invoked when the link is clicked; the toast dismisses afterward.</param>
        /// <param name="durationSeconds">Visible time before the toast auto-dismisses.</param>
        public static void Show(UiScene scene, string message, string? actionText = null,
            Action? onAction = null, float durationSeconds = 4f, InfoBarSeverity? severity = null)
        {
            // Replace, don't stack: one toast at a time per window.
            if (Active.TryGetValue(scene, out var current))
            {
                // Closing before the assignment below replaces rather than stacks, so the
                // dictionary ends up holding the new toast.
                scene.ClosePopup(current);
            }

            var toast = new ToastView(message, actionText, onAction, durationSeconds, severity);
            Active[scene] = toast;
            // With lightDismiss off, clicks elsewhere leave the toast up; the onClosed removal
            // keeps closed toasts from lingering in the dictionary.
            scene.OpenPopup(toast, lightDismiss: false, onClosed: () => Active.Remove(scene));
        }

        /// <summary>
        /// Keyed by scene, so each window has its own single toast slot.
        /// </summary>
        private static readonly Dictionary<UiScene, ToastView> Active = [];

        private sealed class ToastView : UiElement
        {
            public ToastView(string message, string? actionText, Action? onAction,
                float duration, InfoBarSeverity? severity)
            {
                _message = message;
                _actionText = actionText;
                _onAction = onAction;
                _severity = severity;
                _remaining = duration;
            }

            public override void Update(float deltaSeconds)
            {
                // The countdown sums frame deltas; a 4 s toast at 60 frames per second closes
                // after about 240 updates.
                _remaining -= deltaSeconds;
                if (_remaining <= 0f)
                {
                    Scene?.ClosePopup(this);
                }
                base.Update(deltaSeconds);
            }

            public override void Layout()
            {
                // Width example: a 200 px message with a severity and a 40 px action gives 32 +
                // 200 + 26 + 40 + 22 = 320 px.
                using var font = Theme.Current.Typography.Font(13.5f);
                // Width hugs the content (capped to the window width).
                var width = WidthPad + font.MeasureText(_message) + (_severity is not null ? GlyphSlot : 0)
                    + (_actionText is null ? 0 : font.MeasureText(_actionText) + ActionGap);
                var window = Scene?.Root?.Bounds ?? SKRect.Empty;
                // The cap keeps 20 px free on each side; in a 300 px window the width becomes 260.
                width = Math.Min(width, window.Width - 40f);
                // The pill is horizontally centered, its bottom 24 px above the window's bottom
                // edge.
                Place(SKRect.Create(window.MidX - width / 2f, window.Bottom - Height - 24f, width, Height));
                base.Layout();
            }

            private float ActionZoneLeft
            {
                get
                {
                    if (_actionText is null)
                    {
                        // No press can reach float.MaxValue, so without action text a click only
                        // dismisses.
                        return float.MaxValue;
                    }
                    using var font = Theme.Current.Typography.Font(13.5f);
                    // The zone runs left from the right padding across the action text plus 6 px
                    // of slop; with Right 500 and a 40 px action it starts at 438.
                    return Bounds.Right - PadX - font.MeasureText(_actionText) - ActionSlop;
                }
            }

            /// <summary>
            /// OnClick carries no position, so the press point is kept here for the action-zone
            /// test.
            /// </summary>
            protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

            protected internal override void OnClick()
            {
                // A press left of the zone skips the action, but every click still closes the
                // toast.
                if (_lastPress.X >= ActionZoneLeft)
                {
                    _onAction?.Invoke();
                }
                Scene?.ClosePopup(this);
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                var theme = Theme.Current;
                // Half the 44 px height gives a 22 px radius, which makes both ends semicircles.
                var radius = Bounds.Height / 2f; // Pill shape.
                Elevation.DrawShadow(canvas, Bounds, radius, theme.Shadow.Tooltip);
                using var surface = new SKPaint { Color = theme.Color.Surface, IsAntialias = true };
                canvas.DrawRoundRect(Bounds, radius, radius, surface);
                surface.Style = SKPaintStyle.Stroke;
                surface.StrokeWidth = 1f;
                surface.Color = theme.Color.Border;
                canvas.DrawRoundRect(Bounds, radius, radius, surface);

                var textX = Bounds.Left + PadX;
                if (_severity is { } severity)
                {
                    // Each listed severity uses a fixed tone and glyph; any other value falls back
                    // to the accent color and the info glyph.
                    var (tone, glyph) = severity switch
                    {
                        InfoBarSeverity.Success => (new SKColor(0xFF22A55A), IconGlyph.Check),
                        InfoBarSeverity.Warning => (new SKColor(0xFFE0A800), IconGlyph.Warning),
                        InfoBarSeverity.Error => (new SKColor(0xFFD2354B), IconGlyph.Error),
                        _ => (theme.Color.Accent, IconGlyph.Info),
                    };
                    IconRenderer.Draw(canvas, glyph, SKRect.Create(textX, Bounds.MidY - GlyphSize / 2f, GlyphSize, GlyphSize), tone, 1.6f);
                    // The 26 px slot is the 16 px glyph plus a 10 px gap, the same amount Layout
                    // adds to the width.
                    textX += GlyphSlot;
                }
                using var font = theme.Typography.Font(13.5f);
                var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
                canvas.DrawText(_message, textX, baseline, SKTextAlign.Left, font, ink);
                if (_actionText is not null)
                {
                    using var link = new SKPaint();
                    link.Color = theme.Color.Accent;
                    link.IsAntialias = true;
                    // Right-aligned at Bounds.Right - PadX, the same edge ActionZoneLeft measures
                    // from, so the hit zone covers the drawn text.
                    canvas.DrawText(_actionText, Bounds.Right - PadX, baseline, SKTextAlign.Right, font, link);
                }
            }

            private const float Height = 44f;
            private const float PadX = 16f;
            private const float GlyphSize = 16f;
            private const float GlyphSlot = 26f;
            /// <summary>
            /// Padding on both sides of the content.
            /// </summary>
            private const float WidthPad = PadX * 2f;
            /// <summary>
            /// Space added to the width between the message and the action text.
            /// </summary>
            private const float ActionGap = 22f;
            private const float ActionSlop = 6f;
            private readonly string _message;
            private readonly string? _actionText;
            private readonly Action? _onAction;
            private readonly InfoBarSeverity? _severity;
            /// <summary>
            /// Seconds left before auto-dismiss, starting at the requested duration.
            /// </summary>
            private float _remaining;
            private SKPoint _lastPress;
        }
    }
}
