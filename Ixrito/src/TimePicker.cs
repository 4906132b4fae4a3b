/*
 * Draws a trigger showing the current time as HH:mm (or the placeholder) and, on click, opens a
 * nested popup holding two list boxes: hours 00 to 23 and minutes stepped by MinuteIncrement. The
 * picker's _isOpen flag is set when the popup opens and cleared by the close callback handed to
 * the scene. While it is set, further clicks do nothing, the border stays accent-colored and the
 * hover fill is suppressed. Picking an hour writes the time and keeps the popup open; picking a
 * minute writes it and closes the popup. Both paths set SelectedTime and raise SelectedTimeChanged
 * only once both columns have a selection.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// An hour:minute picker. The trigger shows the selection; activating it opens a floating
    /// popup with an hour list and a minute list side by side (minutes snap to
    /// <see cref="MinuteIncrement"/>). Selecting either column applies the value live; the popup
    /// dismisses on an outside click.
    /// </summary>
    public class TimePicker : UiElement
    {
        /// <summary>The selected time, or null.</summary>
        [Description("The selected time, or null.")]
        public TimeOnly? SelectedTime { get; set; }
        /// <summary>Raised when a time is applied, with the new time.</summary>
        [Description("Raised when a time is applied, with the new time.")]
        public event Action<TimeOnly>? SelectedTimeChanged;
        /// <summary>Minute step in the minutes column.</summary>
        [Description("Minute step in the minutes column.")]
        public int MinuteIncrement { get; set; } = 5;
        /// <summary>Text shown while no time is selected.</summary>
        [Description("Text shown while no time is selected.")]
        public string Placeholder { get; set; } = "Pick a time...";

        protected internal override void OnClick()
        {
            // With no scene there is nowhere to open the popup, and while one is open a second
            // click must not stack another.
            if (_isOpen || Scene is null)
            {
                return;
            }

            _isOpen = true;
            // The lambda resets _isOpen when the scene closes the popup, so the trigger's open
            // styling and click guard follow the popup's real lifetime.
            Scene.OpenPopup(new TimePopup(this), () => _isOpen = false, true);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var enabled = IsEffectivelyEnabled;
            var radius = theme.CornerRadius.Medium;
            using (var backgroundPaint = new SKPaint())
            {
                // The hover tint is skipped while open, leaving the accent border as the sole open
                // cue.
                backgroundPaint.Color = !enabled ? theme.Color.ControlDisabled
                    : IsHovered && !_isOpen ? theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover)
                    : theme.Color.Surface;
                backgroundPaint.IsAntialias = true;
                canvas.DrawRoundRect(Bounds, radius, radius, backgroundPaint);

                backgroundPaint.Style = SKPaintStyle.Stroke;
                backgroundPaint.StrokeWidth = 1.5f;
                backgroundPaint.Color = !enabled ? theme.Color.BorderDisabled
                    : _isOpen ? theme.Color.Accent
                    : IsHovered ? theme.Color.AccentHover
                    : theme.Color.Border;
                canvas.DrawRoundRect(Bounds, radius, radius, backgroundPaint);
            }

            using var font = theme.Typography.Font(14f);
            using var paint = new SKPaint
            {
                Color = enabled ? (SelectedTime is null ? theme.Color.TextMuted : theme.Color.Text) : theme.Color.TextDisabled,
                IsAntialias = true
            };
            // Ascent is negative and Descent positive, so subtracting half their sum centers the
            // glyph box on MidY; with Ascent -13 and Descent 3 the baseline lands 5 px below MidY.
            var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            canvas.DrawText(SelectedTime?.ToString("HH:mm") ?? Placeholder, Bounds.Left + 12f, baseline,
                SKTextAlign.Left, font, paint);
        }

        private bool _isOpen;

        private sealed class TimePopup : Panel
        {
            public TimePopup(TimePicker owner)
            {
                _owner = owner;
                _hours = new ListBox();
                for (int h = 0; h < 24; h++) _hours.Items.Add(h.ToString("00"));
                _minutes = new ListBox();
                // Math.Max keeps a zero or negative increment from looping forever; a step of 5
                // yields 12 items (00 to 55), and a step of 7 yields 00, 07 … 56.
                for (int m = 0; m < 60; m += Math.Max(1, owner.MinuteIncrement)) _minutes.Items.Add(m.ToString("00"));
                if (owner.SelectedTime is { } time)
                {
                    _hours.SelectedIndex = time.Hour;
                    // A stored minute off the step grid, such as 07 with a step of 5, is not in
                    // the list, so IndexOf yields -1.
                    _minutes.SelectedIndex = _minutes.Items.IndexOf(time.Minute.ToString("00"));
                }
                // Subscribing after the preselection means those assignments cannot trigger Apply.
                _hours.SelectionChanged += _ => Apply(close: false);
                _minutes.SelectionChanged += _ => Apply(close: true);
                Children.Add(_hours);
                Children.Add(_minutes);
            }

            protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

            public override void Layout()
            {
                CornerRadius = Theme.Current.CornerRadius.Medium;
                // Below the trigger by default; flip above when that would run off the bottom edge.
                var top = _owner.Bounds.Bottom + 4f;
                // The popup is 220 px tall with a 4 px margin; with the trigger bottom at 700 and
                // the root bottom at 800, 704 + 220 exceeds 796, so it opens above at trigger top
                // minus 224.
                if (top + 220f > (Scene?.Root?.Bounds.Bottom ?? float.MaxValue) - 4f)
                {
                    top = _owner.Bounds.Top - 4f - 220f;
                }
                Place(SKRect.Create(_owner.Bounds.Left, top, 160f, 220f));
                const float columnWidth = 68f;
                // Two 68 px columns sit at left + 8 and left + 84, leaving 8 px on the right of
                // the 160 px popup; 204 px is the 220 px height minus 8 px top and bottom.
                _hours.ArrangeExact(SKRect.Create(Bounds.Left + 8f, Bounds.Top + 8f, columnWidth, 204f));
                _minutes.ArrangeExact(SKRect.Create(Bounds.Left + 16f + columnWidth, Bounds.Top + 8f, columnWidth, 204f));
                base.Layout();
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                // The shadow goes first so the background from base.OnDraw covers its inner part,
                // and the border last so it sits over both columns.
                Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
                base.OnDraw(canvas);
                using var border = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = Theme.Current.Color.Border, IsAntialias = true };
                canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
            }

            private void Apply(bool close)
            {
                var hour = _hours.SelectedItem;
                var minute = _minutes.SelectedItem;
                if (hour is null || minute is null)
                {
                    return;
                }
                // Items are only the two-digit strings built in the constructor, so parsing
                // recovers the numbers; "09" and "45" give 09:45.
                var time = new TimeOnly(int.Parse(hour), int.Parse(minute));
                _owner.SelectedTime = time;
                _owner.SelectedTimeChanged?.Invoke(time);
                // Only the minute column closes, so a user can pick the hour first and still
                // choose a minute.
                if (close)
                {
                    _owner.Scene?.ClosePopup(this);
                }
            }

            private readonly TimePicker _owner;
            private readonly ListBox _hours;
            private readonly ListBox _minutes;
        }
    }
}
