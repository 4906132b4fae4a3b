/*
 * A clickable date field that draws a calendar glyph and either the chosen date or a placeholder,
 * and opens a drop-down calendar. A click sets _isOpen and asks the Scene for a CalendarPopup; the
 * popup's close callback clears the flag so the field can open again. Picking a day in the popup
 * writes SelectedDate, raises SelectedDateChanged and then closes the popup. Both drawing and
 * DisplayedText pass the same text room to Fit, which steps from the full Format through compact
 * formats to an ellipsis until the text fits.
 */
using System.ComponentModel;
using SkiaSharp;
using System.Globalization;

namespace Ixrito;

public class DatePicker : UiElement
{
    [Description("Text shown while no date is selected.")]
    public string Placeholder { get; set; } = "Pick a date...";

    [Description("Date display format (standard .NET format string).")]
    public string Format { get; set; } = "ddd, MMM d, yyyy";

    [Description("The selected date, or null.")]
    public DateOnly? SelectedDate { get; set; }

    /// <summary>
    /// Raised only by the popup's pick handler; assigning SelectedDate directly does not raise it.
    /// </summary>
    [Description("Raised when a date is picked, with the new date.")]
    public event Action<DateOnly>? SelectedDateChanged;

    // Shorter renderings tried when the full line doesn't fit the field — the
    // placeholder still clicks to open, so nothing is lost to the cut.
    private static readonly string[] CompactFormats = ["d MMM yyyy", "d MMM"];

    /// <summary>
    /// True from the click that opens the popup until the popup's close callback runs. It blocks a
    /// second popup, turns the border to the accent colour and turns off the hover fill.
    /// </summary>
    private bool _isOpen;

    private const float FontSize = 14f;

    [Description("Take the standard control height, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    public override void Layout()
    {
        // Keeps the current left, top and width and forces only the height to 28 px; nothing
        // changes while IsParked.
        if (AutoSize && !IsParked)
        {
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28f));
        }
        base.Layout();
    }

    // Text inset past the calendar glyph (16 px at x+10 + gap) and the trailing
    // padding.
    private const float TextInset = 34f;
    /// <summary>
    /// The room for text is Bounds.Width minus 34 and minus 10. For example, a 200 px field leaves
    /// 156 px.
    /// </summary>
    private const float TextEndPadding = 10f;

    /// <summary>
    /// Uses the same font size and the same room as OnDraw, so it returns exactly the string that
    /// gets painted. The room is clamped to zero for fields narrower than 44 px.
    /// </summary>
    internal string DisplayedText
    {
        get
        {
            using SKFont font = Theme.Current.Typography.Font(FontSize);
            return Fit(font, MathF.Max(0, Bounds.Width - TextInset - TextEndPadding));
        }
    }

    // The next step on the ladder (full → compact → ellipsize) the room
    // forces; the date text never leaves it for a placeholder sample.
    private string Fit(SKFont font, float room)
    {
        // The placeholder skips the compact formats and is only ellipsised.
        if (SelectedDate is not { } date)
        {
            return Ellipsise(Placeholder, room, font);
        }
        var full = date.ToString(Format, CultureInfo.CurrentCulture);
        if (font.MeasureText(full) <= room)
        {
            return full;
        }
        // Tries "d MMM yyyy" and then "d MMM" in order; the first that fits is returned.
        foreach (var format in CompactFormats)
        {
            var compact = date.ToString(format, CultureInfo.CurrentCulture);
            if (font.MeasureText(compact) <= room)
            {
                return compact;
            }
        }
        // If not even the shortest format fits, that one is ellipsised, so the day number stays at
        // the front.
        return Ellipsise(date.ToString(CompactFormats[^1], CultureInfo.CurrentCulture), room, font);
    }

    // Cut to the longest prefix that still fits the room with an ellipsis
    // appended — "" when not even one character fits.
    private static string Ellipsise(string text, float room, SKFont font)
    {
        // Empty text, and text that already fits, come back unchanged with no ellipsis.
        if (text.Length == 0 || font.MeasureText(text) <= room)
        {
            return text;
        }
        // Shortens one character at a time from the longest prefix and measures each try. Trailing
        // spaces are trimmed before the ellipsis, so the prefix "5 " becomes "5…", not "5 …".
        for (var length = text.Length - 1; length > 0; length--)
        {
            var cut = $"{text[..length].TrimEnd()}…";
            if (font.MeasureText(cut) <= room)
            {
                return cut;
            }
        }
        return "";
    }

    protected internal override void OnClick()
    {
        // Clicks are ignored while a popup is already open, or while the field has no Scene to
        // host a popup.
        if (_isOpen || Scene == null)
        {
            return;
        }
        _isOpen = true;
        // The flag is set before the popup opens; the lambda passed as the close callback resets
        // it.
        Scene.OpenPopup(new CalendarPopup(this), () => _isOpen = false, lightDismiss: true);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var enabled = IsEffectivelyEnabled;
        var radius = theme.CornerRadius.Medium;

        using (var fill = new SKPaint())
        {
            // Order of checks: disabled first, then hover (only while closed), otherwise the plain
            // surface.
            fill.Color = !enabled
                ? theme.Color.ControlDisabled
                : IsHovered && !_isOpen
                ? theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover)
                : theme.Color.Surface;
            fill.IsAntialias = true;
            canvas.DrawRoundRect(Bounds, radius, radius, fill);

            fill.Style = SKPaintStyle.Stroke;
            fill.StrokeWidth = 1.5f;
            // Border order of checks: disabled, then open (accent), then hovered, then the normal
            // border.
            fill.Color = !enabled
                ? theme.Color.BorderDisabled
                : _isOpen ? theme.Color.Accent : IsHovered ? theme.Color.AccentHover : theme.Color.Border;
            canvas.DrawRoundRect(Bounds, radius, radius, fill);

            IconRenderer.Draw(
                canvas,
                IconGlyph.Calendar,
                SKRect.Create(Bounds.Left + 10f, Bounds.MidY - 8f, 16f, 16f),
                enabled ? theme.Color.TextMuted : theme.Color.TextDisabled,
                strokeWidth: 1.4f);

            using var font = theme.Typography.Font(FontSize);
            using var paint = new SKPaint
            {
                Color = !enabled ? theme.Color.TextDisabled
                    : SelectedDate == null ? theme.Color.TextMuted : theme.Color.Text,
                IsAntialias = true,
            };

            // In Skia, Ascent is negative and Descent positive, so subtracting half their sum puts
            // the middle of the glyph box on MidY.
            var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
            var room = MathF.Max(0, Bounds.Width - TextInset - TextEndPadding);
            var shown = Fit(font, room);
            canvas.Save();
            // The clip limits painting to the same room Fit measured against, starting at the text
            // inset.
            canvas.ClipRect(SKRect.Create(Bounds.Left + TextInset, Bounds.Top, room, Bounds.Height));
            canvas.DrawText(shown, Bounds.Left + TextInset, baseline, SKTextAlign.Left, font, paint);
            canvas.Restore();
        }
    }

    // The drop-down calendar: opens below the field, or above it when the
    // window has no room underneath.
    private sealed class CalendarPopup : Panel
    {
        private readonly DatePicker _owner;
        private readonly Calendar _calendar;

        public CalendarPopup(DatePicker owner)
        {
            _owner = owner;
            // The calendar starts on the owner's date. DisplayMonth is moved to that date only
            // when one exists; otherwise the Calendar keeps its own default month.
            _calendar = new Calendar { SelectedDate = owner.SelectedDate };
            if (owner.SelectedDate is { } selected)
            {
                _calendar.DisplayMonth = selected;
            }
            // The owner's date is written before the event fires, so handlers read the new value;
            // the popup closes last.
            _calendar.SelectedDateChanged += date =>
            {
                owner.SelectedDate = date;
                owner.SelectedDateChanged?.Invoke(date);
                owner.Scene?.ClosePopup(this);
            };
            Children.Add(_calendar);
        }

        protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

        public override void Layout()
        {
            CornerRadius = Theme.Current.CornerRadius.Medium;
            // The popup is a 264 px square placed 4 px below the field. If its bottom would pass 4
            // px above the root's bottom edge, it flips above the field. For example, with the
            // field's bottom at 600 and the root's at 800, 604 + 264 = 868 > 796, so it flips.
            // With no root the limit is float.MaxValue, so it never flips.
            var top = _owner.Bounds.Bottom + 4f;
            var limit = Scene?.Root?.Bounds.Bottom ?? float.MaxValue;
            if (top + 264f > limit - 4f)
            {
                top = _owner.Bounds.Top - 4f - 264f;
            }
            Place(SKRect.Create(_owner.Bounds.Left, top, 264f, 264f));
            // Insets the calendar 8 px on each side (264 − 16 = 248) and 4 px at the top; its 252
            // px height leaves 8 px at the bottom.
            _calendar.ArrangeExact(SKRect.Create(Bounds.Left + 8f, Bounds.Top + 4f, 248f, 252f));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // The shadow is drawn before the panel background so the background covers its inner
            // part; the border is drawn after base.OnDraw so it sits on top.
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
            base.OnDraw(canvas);
            using var border = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = Theme.Current.Color.Border,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
        }
    }
}
