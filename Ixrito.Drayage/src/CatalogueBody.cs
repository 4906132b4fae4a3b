using System.Globalization;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// The body of a catalogue crud's dialog — the Locations-style picker the spec
/// keeps naming (§8.8.2, §8.8.3, §8.9, §8.11.4): a one-line note, one or two
/// filter selectors on a bar, a search, an 8-row grid with a ticked first
/// column, the pager, and a foot that counts the picked rows and the ones the
/// list already holds, beside the Cancel and Add buttons.
/// </summary>
internal sealed class CatalogueBody : Panel, IDialogContent
{
    /// <summary>
    /// These heights, gaps and widths together set the layout below; PreferredHeight of 520 assumes
    /// these sizes.
    /// </summary>
    private const float NoteHeight = 36f, BarHeight = 28f, FootHeight = 32f, PagerHeight = 32f, FootnoteHeight = 32f;
    private const float Gap = 12f, FilterGap = 8f, SearchWidth = 240f, PagerSlot = 36f;
    private const float AddWidth = 150f, CancelWidth = 84f;

    private readonly IReadOnlyList<(UiElement Filter, float Width)> _filters;

    /// <summary>The one-line note under the title, the WHERE-line's place.</summary>
    public TextBlock Note { get; } = new() { FontSize = 12.5f };

    /// <summary>The search box at the bar's right end.</summary>
    public SearchBox Search { get; } = new();

    /// <summary>The 8-row picker grid — a toggle ticking a row picks it (spec §8.8.3).</summary>
    public DataGrid Results { get; } = new() { CanTick = true, CanFilter = false, ShowColumnChooser = false };

    /// <summary>The pager; hidden for a pass the 8-row grid holds.</summary>
    public Pagination Pager { get; } = new();

    /// <summary>The foot's left text: shown · picked · already in the list (spec §8.8.3).</summary>
    public TextBlock Foot { get; } = new() { FontSize = 11.5f };

    /// <summary>The footnote under the foot.</summary>
    public TextBlock Footnote { get; } = new() { FontSize = 11f };

    /// <summary>
    /// Build the body over its filters (left to right), its footnote line, and
    /// the two buttons at the foot's right.
    /// </summary>
    public CatalogueBody(IReadOnlyList<(UiElement Filter, float Width)> filters, string footnote, Button cancel, Button add)
    {
        _filters = filters ?? throw new ArgumentNullException(nameof(filters));
        Footnote.Text = footnote;
        Cancel = cancel;
        Add = add;
        Children.Add(Note);
        foreach (var (filter, _) in _filters)
            Children.Add(filter);
        Children.Add(Search);
        Children.Add(Results);
        Children.Add(Pager);
        Children.Add(Foot);
        Children.Add(Footnote);
        Children.Add(Cancel);
        Children.Add(Add);
    }

    /// <summary>The dialog's Cancel, laid out at the foot's right.</summary>
    public Button Cancel { get; }

    /// <summary>The dialog's Add, laid out at the foot's right.</summary>
    public Button Add { get; }

    /// <summary>
    /// The dialog is always 520 high; the grid takes what remains after the fixed bands.
    /// </summary>
    public float PreferredHeight => 520f;

    /// <summary>The foot's left text; shown is the filtered count (spec §8.8.3).</summary>
    public static string FootText(int shown, int picked, int inYourList) =>
        string.Create(CultureInfo.InvariantCulture, $"{shown:N0} shown · {picked:N0} picked · {inYourList:N0} already in your list");

    /// <summary>The add's label — the word count's own singular differs by crud.</summary>
    public static string AddLabel(int picked, string singular, string plural) =>
        picked != 0 ? string.Create(CultureInfo.InvariantCulture, $"Add {picked:N0} {(picked == 1 ? singular : plural)}") : "Add";

    /// <summary>A column the picker's grid reads a plain string off — no sorts, no filter marks (spec §8.11.1).</summary>
    public static DataGridColumn Column(string id, string header, GridLength width, Func<object, string> value, bool mono = false, SKTextAlign align = SKTextAlign.Left) =>
        new() { Id = id, Header = header, Width = width, ValueSelector = value, Mono = mono, TextAlign = align, CanSort = false, CanFilter = false, CanHide = false };

    public override void Layout()
    {
        var b = Bounds;
        float top = b.Top;

        Note.Arrange(SKRect.Create(b.Left, top, b.Width, NoteHeight));
        top += NoteHeight + Gap;

        float x = b.Left;
        foreach (var (filter, width) in _filters)
        {
            filter.Arrange(SKRect.Create(x, top, width, BarHeight));
            x += width + FilterGap;
        }

        Search.Arrange(SKRect.Create(b.Right - SearchWidth, top, SearchWidth, BarHeight));
        top += BarHeight + Gap;

        // The space under the grid keeps room for the pager, the foot and the footnote, plus one
        // PagerSlot that covers the three gaps between them.
        var bottom = b.Bottom - FootHeight - PagerHeight - FootnoteHeight - PagerSlot;
        // Clamped at zero, so a short dialog gives an empty grid instead of a negative height.
        var gridHeight = Math.Max(0, bottom - top);
        Results.Arrange(SKRect.Create(b.Left, top, b.Width, gridHeight));
        top += gridHeight + Gap;

        // At most seven page slots plus two for the arrows, minus a 4-pixel trim; 3 pages gives (3
        // + 2) × 36 − 4 = 176.
        var pagerWidth = (Math.Min(Pager.PageCount, 7) + 2) * (float)PagerSlot - 4;
        // A single page hides the pager, but it is still arranged, so the rows below keep their
        // places.
        Pager.IsVisible = Pager.PageCount > 1;
        Pager.Arrange(SKRect.Create(b.Right - pagerWidth, top, pagerWidth, PagerHeight));
        top += PagerHeight + Gap;

        Add.Arrange(SKRect.Create(b.Right - AddWidth, top, AddWidth, 32));
        Cancel.Arrange(SKRect.Create(b.Right - AddWidth - 8 - CancelWidth, top, CancelWidth, 32));
        // The foot text gets the width the two buttons leave, minus 24 pixels for their gap and
        // margin, and never less than zero.
        Foot.Arrange(SKRect.Create(b.Left, top, Math.Max(0, b.Width - AddWidth - CancelWidth - 24), 32));
        top += FootHeight + Gap;

        Footnote.Arrange(SKRect.Create(b.Left, top, b.Width, FootnoteHeight));
        base.Layout();
    }
}
