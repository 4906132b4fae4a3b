/*
 * Draws a month-grid date picker and turns clicks on it into navigation or a date selection.
 * OnPointerDown only records where the press landed, and OnClick later hit-tests that stored point
 * against the header, the two chevrons and then the grid of the current view. The Days view shows
 * six Sunday-first weeks, while Months and Years share one 4×3 zoom grid. Clicking the header
 * zooms out, and clicking a zoom cell zooms back in. Layout rectangles are recomputed from Bounds
 * on every use, so drawing and hit-testing use the same geometry after a resize.
 */
using System.ComponentModel;
using System.Globalization;
using SkiaSharp;
namespace Ixrito;

/// <summary>A date picker: a month grid with previous/next chevrons (month, year and decade zoom).</summary>
public class Calendar : UiElement
{
    /// <summary>
    /// Fixed pixel heights. The day and zoom grids split whatever height remains under these rows
    /// evenly, so cell size follows Bounds.
    /// </summary>
    private const float HeaderHeight = 36f;
    private const float WeekRowHeight = 22f;

    /// <summary>
    /// Every writer (the DisplayMonth setter, OnClick and Page) keeps this on day 1, so month
    /// paging and comparisons never depend on a day number.
    /// </summary>
    private DateOnly _displayMonth = DateOnly.FromDateTime(DateTime.Today);
    private CalendarView _view = CalendarView.Days;
    /// <summary>
    /// Press position in the same coordinates as Bounds; OnClick reads it because the click itself
    /// carries no position.
    /// </summary>
    private SKPoint _lastPress;

    [Description("The month being shown (day component is ignored).")]
    public DateOnly DisplayMonth
    {
        get => _displayMonth;
        set => _displayMonth = new DateOnly(value.Year, value.Month, 1);
    }

    [Description(
        "Which day is outlined as \"today\"; defaults to the system date. Settable so a calendar can be rendered for a fixed day — a "
        + "visual-regression baseline that outlines the real today changes every midnight and fails the next morning.")]
    public DateOnly Today { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Description("The selected day, or null.")]
    public DateOnly? SelectedDate { get; set; }

    [Description("Raised when a day is clicked, with the new date.")]
    public event Action<DateOnly>? SelectedDateChanged;

    private SKRect PrevRect => SKRect.Create(Bounds.Left + 8, Bounds.Top + 6, 24, 24);
    private SKRect NextRect => SKRect.Create(Bounds.Right - 32, Bounds.Top + 6, 24, 24);
    private SKRect HeaderRect => new(PrevRect.Right + 4, Bounds.Top, NextRect.Left - 4, Bounds.Top + HeaderHeight);
    /// <summary>
    /// The day grid starts below both the header and the weekday row, and its six rows share the
    /// rest of the height.
    /// </summary>
    private float DayGridTop => Bounds.Top + HeaderHeight + WeekRowHeight;
    private float CellWidth => Bounds.Width / 7f;
    private float CellHeight => (Bounds.Bottom - DayGridTop) / 6f;
    private float ZoomGridTop => Bounds.Top + HeaderHeight + 4f;
    private float ZoomCellWidth => Bounds.Width / 4f;
    private float ZoomCellHeight => (Bounds.Bottom - ZoomGridTop) / 3f;

    /// <summary>First year of the 12-year decade page shown by the Years view.</summary>
    private int YearsPageStart => _displayMonth.Year - ((_displayMonth.Year % 10 + 10) % 10) - 1;

    /// <summary>
    /// Backs up from the 1st by DayOfWeek (Sunday is 0), so the first cell is the Sunday on or
    /// before the 1st. If the 1st is a Wednesday, the grid begins three days earlier with the prior
    /// month's tail.
    /// </summary>
    private DateOnly GridStart
    {
        get
        {
            DateOnly first = new(_displayMonth.Year, _displayMonth.Month, 1);
            return first.AddDays(-(int)first.DayOfWeek);
        }
    }

    /// <summary>
    /// Only the position is kept here; nothing changes until OnClick, so a press acts only once it
    /// completes as a click.
    /// </summary>
    protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

    protected internal override void OnClick()
    {
        // The header zooms out one level: Days goes to Months, Months goes to Years, and Years
        // stays on Years. The header lies between the chevrons, so these three tests never
        // overlap.
        if (HeaderRect.Contains(_lastPress.X, _lastPress.Y)) { _view = _view == CalendarView.Days ? CalendarView.Months : CalendarView.Years; return; }
        if (PrevRect.Contains(_lastPress.X, _lastPress.Y)) { Page(-1); return; }
        if (NextRect.Contains(_lastPress.X, _lastPress.Y)) { Page(1); return; }

        switch (_view)
        {
            case CalendarView.Days:
                ClickDay();
                break;
            case CalendarView.Months:
                // A zoom cell index 0–11 is the month minus one, row-major, so the cell at row 1,
                // column 2 (index 6) opens July.
                if (ZoomCellFromPress() is { } month)
                {
                    _displayMonth = new DateOnly(_displayMonth.Year, month + 1, 1);
                    _view = CalendarView.Days;
                }

                break;
            case CalendarView.Years:
                if (ZoomCellFromPress() is { } year)
                {
                    // Cells 0 and 11 hold the neighbouring decades' years and still navigate. The
                    // clamp keeps the year inside DateOnly's range, topping out one year below its
                    // maximum, and the view then drops to Months.
                    int targetYear = Math.Clamp(YearsPageStart + year, DateOnly.MinValue.Year, DateOnly.MaxValue.Year - 1);
                    _displayMonth = new DateOnly(targetYear, _displayMonth.Month, 1);
                    _view = CalendarView.Months;
                }

                break;
        }
    }

    /// <summary>
    /// Direction is −1 or +1. Days moves one month, Months one year and Years ten years, with the
    /// year clamped to DateOnly's year range and the day reset to 1.
    /// </summary>
    private void Page(int direction)
    {
        int year = _displayMonth.Year;
        _displayMonth = _view switch
        {
            CalendarView.Days => _displayMonth.AddMonths(direction),
            CalendarView.Months => new DateOnly(Math.Clamp(year + direction, DateOnly.MinValue.Year, DateOnly.MaxValue.Year), _displayMonth.Month, 1),
            _ => new DateOnly(Math.Clamp(year + (direction * 10), DateOnly.MinValue.Year, DateOnly.MaxValue.Year), _displayMonth.Month, 1),
        };
    }

    private void ClickDay()
    {
        // Presses on the header or weekday row select nothing.
        if (_lastPress.Y < DayGridTop) return;
        // Clamping keeps a press on the far right or bottom edge in the last column or row.
        // Example: in a 280-wide control each cell is 40, so a press 130 right of Bounds.Left
        // gives column 3 (Wednesday).
        int column = Math.Clamp((int)((_lastPress.X - Bounds.Left) / CellWidth), 0, 6);
        int row = Math.Clamp((int)((_lastPress.Y - DayGridTop) / CellHeight), 0, 5);
        // Cells count row-major from GridStart, so row 2, column 3 is 17 days after the first
        // cell.
        DateOnly date = GridStart.AddDays(row * 7 + column);
        SelectedDate = date;
        // Clicking a greyed day from the previous or next month also moves the view to that month.
        if (date.Month != _displayMonth.Month)
            DisplayMonth = date;
        // Raised on every day click, even when the same date is clicked again.
        SelectedDateChanged?.Invoke(date);
    }

    /// <summary>The 4×3 zoom cell under the last press (row-major), or null above the grid.</summary>
    private int? ZoomCellFromPress()
    {
        if (_lastPress.Y < ZoomGridTop) return null;
        // Same clamping as ClickDay, over 4 columns and 3 rows; a press above ZoomGridTop yields
        // null and OnClick does nothing.
        int column = Math.Clamp((int)((_lastPress.X - Bounds.Left) / ZoomCellWidth), 0, 3);
        int row = Math.Clamp((int)((_lastPress.Y - ZoomGridTop) / ZoomCellHeight), 0, 2);
        return row * 4 + column;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using SKFont font = theme.Typography.Font(14f);
        using SKPaint paint = new() { Color = enabled ? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };

        string header = _view switch
        {
            CalendarView.Days => _displayMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            CalendarView.Months => _displayMonth.Year.ToString(),
            _ => $"{YearsPageStart} – {YearsPageStart + 11}",
        };
        // Ascent is negative in Skia metrics, so subtracting half of Ascent+Descent from the
        // header's middle centres the glyphs vertically. The same formula centres weekday labels
        // and cell text.
        float baseline = Bounds.Top + (HeaderHeight / 2f) - ((font.Metrics.Ascent + font.Metrics.Descent) / 2f);
        canvas.DrawText(header, Bounds.MidX, baseline, SKTextAlign.Center, font, paint);

        SKColor chevron = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        // The chevrons are drawn in every view; Page decides what one step means in each.
        IconRenderer.Draw(canvas, IconGlyph.ChevronLeft, PrevRect, chevron, 1.6f);
        IconRenderer.Draw(canvas, IconGlyph.ChevronRight, NextRect, chevron, 1.6f);

        switch (_view)
        {
            case CalendarView.Days: DrawDays(canvas, theme, enabled); break;
            case CalendarView.Months: DrawZoomGrid(canvas, theme, enabled, isMonths: true); break;
            case CalendarView.Years: DrawZoomGrid(canvas, theme, enabled, isMonths: false); break;
        }
    }

    private void DrawDays(SKCanvas canvas, ThemeData theme, bool enabled)
    {
        DateOnly today = Today;
        using SKPaint accent = new() { IsAntialias = true };
        using SKFont font = theme.Typography.Font(12.5f);
        using SKPaint weekFont = new() { Color = theme.Color.TextMuted, IsAntialias = true };
        using SKFont weekPaint = theme.Typography.Font(10.5f);

        float weekBaseline = Bounds.Top + HeaderHeight + (WeekRowHeight / 2f) - ((weekPaint.Metrics.Ascent + weekPaint.Metrics.Descent) / 2f);
        // Labels start on Sunday to match GridStart's Sunday-first grid.
        string[] week = ["Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"];
        for (int column = 0; column < 7; column++)
            canvas.DrawText(week[column], Bounds.Left + ((column + 0.5f) * CellWidth), weekBaseline, SKTextAlign.Center, weekPaint, weekFont);

        DateOnly start = GridStart;
        // 42 cells is six full weeks, enough for any month however its 1st falls.
        for (int index = 0; index < 42; index++)
        {
            DateOnly date = start.AddDays(index);
            float cx = Bounds.Left + ((index % 7 + 0.5f) * CellWidth);
            float cy = DayGridTop + ((index / 7 + 0.5f) * CellHeight);
            // The circle is sized to the smaller cell side, less 2, so it stays inside the cell
            // whatever the aspect ratio.
            float radius = (Math.Min(CellWidth, CellHeight) / 2f) - 2f;
            bool isSelected = SelectedDate == date;
            bool inMonth = date.Month == _displayMonth.Month;

            // The selection fill wins over the today outline, so a selected today shows only as
            // selected.
            if (isSelected)
            {
                accent.Style = SKPaintStyle.Fill;
                accent.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                canvas.DrawCircle(cx, cy, radius, accent);
            }
            else if (date == today)
            {
                accent.Style = SKPaintStyle.Stroke;
                accent.StrokeWidth = 1.5f;
                accent.Color = theme.Color.Accent;
                canvas.DrawCircle(cx, cy, radius, accent);
                accent.Style = SKPaintStyle.Fill;
            }

            using SKPaint dayPaint = new()
            {
                Color = !enabled ? theme.Color.TextDisabled : isSelected ? theme.Color.TextOnAccent : inMonth ? theme.Color.Text : theme.Color.TextDisabled,
                IsAntialias = true,
            };
            float baseline = cy - ((font.Metrics.Ascent + font.Metrics.Descent) / 2f);
            canvas.DrawText(date.Day.ToString(), cx, baseline, SKTextAlign.Center, font, dayPaint);
        }
    }

    /// <summary>Months view (a 4×3 grid of month names) or Years view (a 12-year decade page).</summary>
    private void DrawZoomGrid(SKCanvas canvas, ThemeData theme, bool enabled, bool isMonths)
    {
        DateOnly today = Today;
        using SKPaint accent = new() { IsAntialias = true };
        using SKFont font = theme.Typography.Font(12.5f);
        for (int index = 0; index < 12; index++)
        {
            float cx = Bounds.Left + ((index % 4 + 0.5f) * ZoomCellWidth);
            float cy = ZoomGridTop + ((index / 4 + 0.5f) * ZoomCellHeight);
            // Each cell's highlight rectangle is inset 4 on every side so neighbouring highlights
            // never touch.
            SKRect cellRect = SKRect.Create(cx - (ZoomCellWidth / 2f) + 4, cy - (ZoomCellHeight / 2f) + 4, ZoomCellWidth - 8, ZoomCellHeight - 8);

            string label;
            bool isSelected, isCurrent, inRange = true;
            if (isMonths)
            {
                label = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(index + 1);
                isSelected = index + 1 == _displayMonth.Month;
                // The current month is outlined only while the displayed year is today's year.
                isCurrent = _displayMonth.Year == today.Year && index + 1 == today.Month;
            }
            else
            {
                // YearsPageStart subtracts the year's last digit and one more, so for 2024 the
                // page runs 2019 to 2030, with 2019 and 2030 coming from the neighbouring decades.
                int year = YearsPageStart + index;
                label = year.ToString();
                isSelected = year == _displayMonth.Year;
                isCurrent = year == today.Year;
                inRange = index != 0 && index != 11;   // the page's first/last entries show the neighboring decade, greyed
            }

            if (isSelected)
            {
                accent.Style = SKPaintStyle.Fill;
                accent.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                canvas.DrawRoundRect(cellRect, theme.CornerRadius.Small, theme.CornerRadius.Small, accent);
            }
            else if (isCurrent)
            {
                accent.Style = SKPaintStyle.Stroke;
                accent.StrokeWidth = 1.5f;
                accent.Color = theme.Color.Accent;
                canvas.DrawRoundRect(cellRect, theme.CornerRadius.Small, theme.CornerRadius.Small, accent);
                accent.Style = SKPaintStyle.Fill;
            }

            using SKPaint textPaint = new()
            {
                Color = !enabled ? theme.Color.TextDisabled : isSelected ? theme.Color.TextOnAccent : inRange ? theme.Color.Text : theme.Color.TextDisabled,
                IsAntialias = true,
            };
            float baseline = cy - ((font.Metrics.Ascent + font.Metrics.Descent) / 2f);
            canvas.DrawText(label, cx, baseline, SKTextAlign.Center, font, textPaint);
        }
    }

    private enum CalendarView
    {
        Days,
        Months,
        Years,
    }
}
