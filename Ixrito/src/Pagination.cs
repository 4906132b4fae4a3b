/*
 * Draws a pager and turns clicks into page changes. OnDraw rebuilds _hits from scratch on each
 * pass, pairing each clickable 32 px square with a page code. OnClick later tests the point saved
 * by OnPointerDown against that list, so a click resolves only against the layout of the latest
 * draw. All page changes go through the CurrentPage setter, which clamps the value and raises
 * PageChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

// Page navigation: a row of 32 px page buttons (4 px gap) with < and > arrows
// and ellipses when pages overflow — ["<","1","…","5","6","7","…","12",">"].
// Click handling is explicit: the box records its last press position and on
// Click hit-tests the buttons directly. PageChanged fires with the new 1-based
// page when the selection actually changes.
public class Pagination : UiElement
{
    [Description("Total number of items being paged.")]
    public int TotalItems { get; set; }

    [Description("Items per page.")]
    public int PageSize { get; set; } = 50;

    [Description("The current page (1-based); clamped to [1, PageCount]. Raises PageChanged.")]
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Math.Max keeps the upper bound at least 1, so Clamp never gets a max below its min.
            // Assigning the page that is already current returns early and raises no event.
            int clamped = Math.Clamp(value, 1, Math.Max(1, PageCount));
            if (clamped == _currentPage)
            {
                return;
            }
            _currentPage = clamped;
            PageChanged?.Invoke(clamped);
        }
    }

    [Description("Number of pages (derived from TotalItems and PageSize).")]
    public int PageCount
        => PageSize <= 0 ? 1 : Math.Max(1, (TotalItems + PageSize - 1) / PageSize);

    [Description("Raised when the current page changes, with the new 1-based page.")]
    public event Action<int>? PageChanged;

    private int _currentPage = 1;
    /// <summary>
    /// Page codes: 0 is the previous arrow, -1 is the next arrow, and any other value is a 1-based
    /// page number.
    /// </summary>
    private readonly List<(SKRect Rect, int Page)> _hits = [];
    private SKPoint _lastPress;

    private const float Slot = 32f, Gap = 4f;

    private IEnumerable<int> VisiblePages()
    {
        int count = PageCount;
        if (count <= 7)
        {
            for (int p = 1; p <= count; p++)
            {
                yield return p;
            }
            yield break;
        }

        // 1 … [n-1 n n+1] … count, where n is clamped so neighbors fit.
        yield return 1;
        // With 12 pages, page 6 gives from 5, so 1 … 5 6 7 … 12. Page 1 clamps to 2, giving 1 2 3
        // 4 … 12. Page 12 clamps to 9, giving 1 … 9 10 11 12.
        int from = Math.Clamp(_currentPage - 1, 2, count - 3);
        if (from > 2)
        {
            yield return -1;
        }
        for (int p = from; p <= Math.Min(from + 2, count - 1); p++)
        {
            yield return p;
        }
        if (from + 2 < count - 1)
        {
            yield return -1;
        }
        yield return count;
    }

    protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

    protected internal override void OnClick()
    {
        foreach ((SKRect rect, int page) in _hits)
        {
            if (!rect.Contains(_lastPress.X, _lastPress.Y))
            {
                continue;
            }

            if (page == 0)
            {
                CurrentPage -= 1;
            }
            else if (page == -1)
            {
                CurrentPage += 1;
            }
            else
            {
                CurrentPage = page;
            }
            break;
        }
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        // Cleared before layout, so OnClick never tests rects left over from an earlier layout.
        _hits.Clear();

        using SKFont font = theme.Typography.Font(13);
        using var paint = new SKPaint { IsAntialias = true };
        // Centers the text vertically. SkiaSharp's Ascent is negative, so with Ascent -12 and
        // Descent 3 the baseline lands 4.5 px below MidY.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        float x = Bounds.Left;

        void Button(string text, int page, bool active, bool inert)
        {
            var rect = SKRect.Create(x, Bounds.MidY - Slot / 2f, Slot, Slot);
            // Inert buttons (ellipses, and an arrow at its end of the range) get no hit rect, so
            // clicks on them do nothing.
            if (!inert)
            {
                _hits.Add((rect, page));
            }

            if (active)
            {
                paint.Style = SKPaintStyle.Fill;
                paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                canvas.DrawRoundRect(rect, theme.CornerRadius.Small, theme.CornerRadius.Small, paint);
            }

            if (text == "<" || text == ">")
            {
                IconRenderer.Draw(canvas, text == "<" ? IconGlyph.ChevronLeft : IconGlyph.ChevronRight,
                    SKRect.Create(rect.MidX - 8f, rect.MidY - 8f, 16f, 16f),
                    inert || !enabled ? theme.Color.TextDisabled : theme.Color.TextMuted, 1.6f);
            }
            else
            {
                using SKPaint textPaint = new()
                {
                    Color = !enabled ? theme.Color.TextDisabled
                        : active ? theme.Color.TextOnAccent
                        : inert ? theme.Color.TextMuted : theme.Color.Text,
                    IsAntialias = true,
                };
                canvas.DrawText(text, rect.MidX, baseline, SKTextAlign.Center, font, textPaint);
            }

            x += Slot + Gap;
        }

        Button("<", 0, false, _currentPage <= 1);
        foreach (int page in VisiblePages())
        {
            if (page == -1)
            {
                // Ellipses pass page 0 but are inert, so they never enter _hits and can't be taken
                // for the previous arrow.
                Button("…", 0, false, inert: true);
            }
            else
            {
                // The invariant culture keeps the digits the same whatever the user's locale.
                Button(page.ToString(System.Globalization.CultureInfo.InvariantCulture), page, page == _currentPage, inert: false);
            }
        }
        Button(">", -1, false, _currentPage >= PageCount);
    }
}
