using System.ComponentModel;
using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// A button that stays pressed: clicking it latches <see cref="IsChecked"/> until clicked
    /// again. Built on <see cref="Button"/> — the checked state is just its
    /// <see cref="ButtonVariant.Accent"/> dress, so hover/press restatement is inherited.
    /// </summary>
    public class ToggleButton : Button
    {
        /// <summary>
        /// Unchecked is the Secondary look; Update swaps to Accent while checked.
        /// </summary>
        public ToggleButton() => Variant = ButtonVariant.Secondary;

        /// <summary>Whether the button is latched on (renders accent-filled).</summary>
        [Description("Whether the button is latched on (renders accent-filled).")]
        public bool IsChecked { get; set; }

        /// <summary>Raised when the checked state changes, with the new value.</summary>
        [Description("Raised when the checked state changes, with the new value.")]
        public event Action<bool>? CheckedChanged;

        public override void Update(float deltaSeconds)
        {
            // Variant is derived every frame, so setting IsChecked directly also changes the look,
            // and a Variant set from outside is overwritten on the next update.
            Variant = IsChecked ? ButtonVariant.Accent : ButtonVariant.Secondary;
            base.Update(deltaSeconds);
        }

        protected internal override void OnClick()
        {
            // The state flips and the event fires before the base click runs, so Button handlers
            // observe the new IsChecked.
            IsChecked = !IsChecked;
            CheckedChanged?.Invoke(IsChecked);
            base.OnClick();
        }
    }

    /// <summary>
    /// A capsule on/off switch with a sliding round knob — Windows-style, distinct from the
    /// rounded-square <see cref="CheckBox"/>. Optional text label to the right.
    /// </summary>
    public class ToggleSwitch : UiElement
    {
        /// <summary>When on, takes the standard control height (28); width stays the owner's.</summary>
        [Description("Take the standard control height, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.")]
        public bool AutoSize { get; set; }

        public override void Layout()
        {
            // Parked (hidden) switches keep their zero size; only the height is set to 28, width
            // stays what the container gave.
            if (AutoSize && !IsParked)
            {
                SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28f));
            }
            base.Layout();
        }

        /// <summary>The switch state.</summary>
        [Description("Whether the switch is on.")]
        public bool IsOn { get; set; }

        /// <summary>Text shown to the right of the switch.</summary>
        [Description("Text shown to the right of the switch.")]
        public string Text { get; set; } = "";

        /// <summary>Text size in logical pixels.</summary>
        [Description("Text size in logical pixels.")]
        public float FontSize { get; set; } = 13f;

        /// <summary>Color of the label text; null follows the theme (<see cref="TokenSet.Text"/>).</summary>
        [Description("Color of the label text; null follows the theme (Text).")]
        public SKColor? TextColor { get; set; }

        /// <summary>Track width in logical pixels; null uses the built-in 40.</summary>
        [Description("Track width in logical pixels; null uses the built-in 40.")]
        public float? TrackWidth { get; set; }

        /// <summary>Track height in logical pixels; null uses the built-in 22. The knob and the pill radius derive from it unless <see cref="KnobSize"/> says otherwise.</summary>
        [Description("Track height in logical pixels; null uses the built-in 22. The knob and the pill radius derive from it unless KnobSize says otherwise.")]
        public float? TrackHeight { get; set; }

        /// <summary>Knob DIAMETER in logical pixels; null derives it from the track height (height − 6), the relationship the control has always drawn.</summary>
        [Description("Knob DIAMETER in logical pixels; null derives it from the track height (height − 6), the relationship the control has always drawn.")]
        public float? KnobSize { get; set; }

        public const float DefaultTrackWidth = 40f;
        public const float DefaultTrackHeight = 22f;
        /// <summary>
        /// Default track 22 minus two 3 insets gives a 16 knob diameter, so the knob clears the
        /// rail by 3 on each side.
        /// </summary>
        public const float KnobInset = 3f;
        /// <summary>
        /// These fallbacks repeat DefaultTrackWidth and DefaultTrackHeight; changing one value
        /// alone leaves the other stale.
        /// </summary>
        private float Track => TrackWidth ?? 40f;
        private float Rail => TrackHeight ?? 22f;
        private float KnobRadius
        {
            get
            {
                // The smaller of track height and width keeps the knob inside a track drawn taller
                // than wide; Math.Max stops a negative radius when the track is under 6.
                var diameter = KnobSize ?? Math.Max(0f, Math.Min(Rail, Track) - KnobInset * 2f);
                return diameter / 2f;
            }
        }

        /// <summary>Raised when the switch is toggled, with the new value.</summary>
        [Description("Raised when the switch is toggled, with the new value.")]
        public event Action<bool>? Toggled;

        protected internal override void OnClick()
        {
            // Setting IsOn from code does not raise Toggled; only a click does.
            IsOn = !IsOn;
            Toggled?.Invoke(IsOn);
        }

        public override void Update(float deltaSeconds)
        {
            // The knob eases and the track fades toward its state: a switch that snaps reads as
            // a glitch, not a transition.
            var motion = Theme.Current.Motion;
            var target = IsOn ? 1f : 0f;
            // The first update snaps to the current state so a switch created already on does not
            // slide in from off.
            _knobPosition = _knobPosition < 0f ? target
                : Animation.Approach(_knobPosition, target, deltaSeconds, motion.NormalSeconds);
            _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f,
                deltaSeconds, motion.StateChange);
            base.Update(deltaSeconds);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var enabled = IsEffectivelyEnabled;
            var trackHeight = Rail;
            var radius = trackHeight / 2f;
            var track = SKRect.Create(Bounds.Left, Bounds.MidY - trackHeight / 2f, Track, trackHeight);
            using var paint = new SKPaint { IsAntialias = true };
            // Off and on colors each blend in hover, then the knob position blends between them,
            // so the track color follows the knob through the slide.
            var trackColor = enabled
                ? Animation.Lerp(
                    Animation.Lerp(theme.Color.TrackBackground, theme.Interaction.HoverColor(theme.Color.TrackBackground, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix),
                    Animation.Lerp(theme.Color.Accent, theme.Interaction.HoverColor(theme.Color.Accent, theme.Color.TextOnAccent, theme.Color.AccentHover), _hoverMix),
                    _knobPosition)
                : (IsOn ? theme.Color.AccentDisabled : theme.Color.ControlDisabled);
            paint.Color = trackColor;
            canvas.DrawRoundRect(track, radius, radius, paint);

            var knobRadius = KnobRadius;
            // The knob center travels from half a track height in from the left to half a height
            // in from the right: with 40 by 22, 11 to 29.
            var knobX = track.Left + trackHeight / 2f + _knobPosition * (Track - trackHeight);
            paint.Color = enabled ? theme.Color.ThumbFill : theme.Color.TextDisabled;
            canvas.DrawCircle(knobX, track.MidY, knobRadius, paint);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1f;
            paint.Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled;
            canvas.DrawCircle(knobX, track.MidY, knobRadius, paint);
            paint.Style = SKPaintStyle.Fill;

            if (string.IsNullOrEmpty(Text))
            {
                return;
            }
            using var font = theme.Typography.Font(FontSize);
            using var label = new SKPaint { Color = enabled ? (TextColor ?? theme.Color.Text) : theme.Color.TextDisabled, IsAntialias = true };
            var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            // The label starts 8 past the track's right edge, whatever the track width is.
            canvas.DrawText(Text, track.Right + 8f, baseline, SKTextAlign.Left, font, label);
        }

        /// <summary>
        /// Negative marks that no update has run yet; Update turns it into 0 or 1 on the first
        /// frame.
        /// </summary>
        private float _knobPosition = -1f; // 0..1, chases IsOn; -1 = unset (snap first time).
        private float _hoverMix;
    }
}
