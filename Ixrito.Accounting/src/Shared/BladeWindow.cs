using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Shared;

/// <summary>
/// The wrapping action bars the list blades need.
/// </summary>
public static class BladeBar
{
    /// <summary>
    /// A page with its actions bar wrapping. Inert with no bar.
    /// </summary>
    public static MainViewFrame Wrapped(this MainViewFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Frames without a CommandBar pass through unchanged.
        if (frame.BladeActions is CommandBar bar) bar.Wrap = true;
        return frame;
    }
}

/// <summary>
/// A list blade's one empty presentation, shown through
/// <see cref="MainViewFrame.ShowEmpty"/>.
/// </summary>
public static class BladeEmpty
{
    /// <summary>
    /// Shows the empty presentation from the <see cref="MainViewContract"/>
    /// the blade was constructed with.
    /// </summary>
    public static void Show(MainViewFrame frame, MainViewContract contract, string count)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(contract);
        frame.ShowEmpty(contract.EmptyTitle, count, contract.EmptyBody);
    }

    /// <summary>
    /// The form for a window whose contract is not at hand: it supplies its
    /// own <paramref name="plural"/> and <paramref name="singular"/> nouns
    /// and gets the default body.
    /// </summary>
    public static void Show(MainViewFrame frame, string plural, string singular, string count)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // No contract here, so the title is the plural noun and the body comes from the singular.
        frame.ShowEmpty(plural, count, MainViewContract.DefaultEmptyBody(singular));
    }

    /// <summary>
    /// Only the count can change, so it is restated in place while the empty
    /// state is shown.
    /// </summary>
    public static void Recount(MainViewFrame frame, string count)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Outside the empty state nothing changes; a null count shows as blank rather than
        // throwing.
        if (frame.IsEmptyShown && frame.EmptyState is { } state)
            state.Count.Text = count ?? "";
    }
}

/// <summary>
/// Header and form column arithmetic: one-column cells side by side,
/// <see cref="Column"/> wide with <see cref="Gap"/> between them.
/// </summary>
public static class FormSectionGrid
{
    /// <summary>The form column width.</summary>
    public static float Column => RecordFormGrid.Column;

    /// <summary>Between two side-by-side cells.</summary>
    public static float Gap => RecordFormGrid.Gap;

    /// <summary>The largest count a measured arrangement emits.</summary>
    public static int MaxColumns => RecordFormGrid.MaxColumns;

    /// <summary>The container width at which two columns apply.</summary>
    public static float TwoColumnsAt => RecordFormGrid.Gate(2);

    /// <summary>The container width at which three columns apply.</summary>
    public static float ThreeColumnsAt => RecordFormGrid.Gate(3);

    /// <summary>
    /// How many columns the measured container can hold. Below one column
    /// the rule emits 1.
    /// </summary>
    public static int ColumnsIn(float containerWidth)
        => RecordFormGrid.ColumnsFor(containerWidth);

    /// <summary>
    /// The page inset on each side of a form's content column.
    /// </summary>
    public const float PageInset = 16f;

    /// <summary>
    /// The content width inside <i>containerWidth</i>: the page inset off
    /// both sides, floored at zero.
    /// </summary>
    public static float ContentIn(float containerWidth)
        => Math.Max(0, containerWidth - 2 * PageInset);

    /// <summary>
    /// The width <i>columns</i> cells reserve, gaps included. Zero for no
    /// arrangement.
    /// </summary>
    public static float WidthOf(int columns)
        => columns <= 0 ? 0 : RecordFormGrid.SpanWidth(columns);

    /// <summary>
    /// The offset of one-column slot <i>index</i> from the section's
    /// left edge.
    /// </summary>
    public static float OffsetOf(int index) => index * (Column + Gap);

    /// <summary>
    /// The slot each item of a pair gets inside one column.
    /// </summary>
    public static float PairSlotInColumn => (RecordFormGrid.FieldAreaSpanning(1) - PairGap) / 2;

    /// <summary>
    /// The slot each item of a pair gets inside a cell spanning two columns.
    /// </summary>
    public static float PairSlotSpanningTwo => (RecordFormGrid.FieldAreaSpanning(2) - PairGap) / 2;

    /// <summary>
    /// Gap between two items sharing a paired slot's width.
    /// </summary>
    public const float PairGap = 12f;

    /// <summary>
    /// The pair rule as a message, or null when the widths fit.
    /// </summary>
    public static string? RefusePair(float firstWidth, float secondWidth, int spanColumns)
    {
        // Any span of two or more uses the two-column slot; there is no wider pair slot.
        var slot = spanColumns >= 2 ? PairSlotSpanningTwo : PairSlotInColumn;
        var item = Math.Max(firstWidth, secondWidth);
        return item <= slot
            ? null
            : $"{item:F0}px does not fit the {slot:F0}px pair slot a {spanColumns}-column " +
                "section gives it.";
    }
}

/// <summary>
/// The list body's empty-state wording. A search that found nothing names
/// itself first, then the segment's own sentence, then the empty-store
/// sentence. A blade that does not filter by text passes "".
/// </summary>
public static class ListEmptyState
{
    public static string Sentence(string plural, string search, string segment, string whenNone)
    {
        // Throws on a null search; blades without text filtering pass "". Whitespace-only counts
        // as no search.
        var text = search.Trim();
        if (text.Length > 0)
            return $"No {plural} match “{text}”.";
        if (!string.IsNullOrEmpty(segment))
            return segment;
        return whenNone;
    }
}

/// <summary>
/// The list footer's count and joined parts.
/// </summary>
public static class ListFoot
{
    /// <summary>
    /// Only exactly 1 takes the singular; 0 and negatives read as plural.
    /// </summary>
    public static string Count(int n, string one, string many)
        => $"{n} {(n == 1 ? one : many)}";

    /// <summary>
    /// Empty or null parts are dropped so no doubled or trailing separators appear.
    /// </summary>
    public static string Join(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
}

/// <summary>
/// A bare content hole for a not-yet-wired destination: a title over a note.
/// </summary>
public sealed class StubPage : Panel, ICollapseAware
{
    public float CollapseWidth { get; set; }

    private readonly TextBlock _title = new() { FontSize = 15 };
    private readonly TextBlock _note = new() { FontSize = 12.5f };

    public StubPage(string destination, string note)
    {
        _title.Text = destination;
        _note.Text = note;
        Children.Add(_title);
        Children.Add(_note);
    }

    public override void Layout()
    {
        // 24px inset on each side.
        var width = Math.Max(0, Bounds.Width - 48);
        // Too small to draw: children get empty rects so stale bounds do not linger.
        if (width <= 0 || Bounds.Height <= 0)
        {
            _title.Arrange(SKRect.Empty);
            _note.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        _title.Arrange(SKRect.Create(Bounds.Left + 24, Bounds.Top + 24, width, 22));
        // The note sits 28px below the title's top, leaving 6px under its 22px line.
        _note.Arrange(SKRect.Create(Bounds.Left + 24, Bounds.Top + 24 + 28, width, 20));
        base.Layout();
    }
}

/// <summary>
/// One control-center tile. A label over a big figure over a quiet basis
/// line, the whole surface clickable, raised on hover.
/// </summary>
public sealed class Tile : Card
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Column;

    /// <summary>
    /// Text blocks ignore hit testing so a click anywhere lands on the card and raises Clicked.
    /// </summary>
    private readonly TextBlock _label = new() { FontSize = 11, Bold = true, IsHitTestVisible = false };
    private readonly TextBlock _value = new() { FontSize = 22, IsHitTestVisible = false };
    private readonly TextBlock _basis = new() { FontSize = 11, IsHitTestVisible = false };

    public Tile()
    {
        RaiseOnHover = true;
        Children.Add(_label);
        Children.Add(_value);
        Children.Add(_basis);
    }

    public string Label
    {
        get => _label.Text;
        set => _label.Text = value;
    }

    public string Value
    {
        get => _value.Text;
        set => _value.Text = value;
    }

    public string Basis
    {
        get => _basis.Text;
        set => _basis.Text = value;
    }

    /// <summary>
    /// Whether <see cref="Layout"/> gave the basis line any room: it is
    /// arranged empty whenever the bounds are too small.
    /// </summary>
    public bool BasisIsDrawn => !_basis.Bounds.IsEmpty;

    public event Action? Clicked;

    protected override void OnClick() => Clicked?.Invoke();

    public override void Layout()
    {
        var padding = Padding;
        var inner = Math.Max(0, Bounds.Width - padding * 2);
        // Zero or negative inner size empties every line rather than arranging at negative widths.
        if (inner <= 0 || Bounds.Height <= 0)
        {
            _label.Arrange(SKRect.Empty);
            _value.Arrange(SKRect.Empty);
            _basis.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        var left = Bounds.Left + padding;
        var top = Bounds.Top + padding;
        _label.Arrange(SKRect.Create(left, top, inner, 14));
        _value.Arrange(SKRect.Create(left, top + 18, inner, 28));
        // The basis line only where there is room for it. Below that it
        // folds away rather than clipping mid-word.
        _basis.Arrange(Bounds.Height - padding * 2 >= 64
            ? SKRect.Create(left, top + 50, inner, 14)
            : SKRect.Empty);
        base.Layout();
    }
}
