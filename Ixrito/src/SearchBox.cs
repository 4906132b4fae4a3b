using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The recurring filter-as-you-type field: a rounded <see cref="TextBox"/>
/// with a search glyph, a placeholder in pixels (one font size on macOS and
/// Linux alike), and a clear "x" that appears while there is text. Enter
/// fires <see cref="SearchRequested"/> with the committed query.
/// </summary>
public class SearchBox : TextBox
{
    private const float GlyphSize = 15f;

    // Set on pointer-down over the clear "x" so OnClick can act on it.
    private bool _pressOnClear;

    public SearchBox()
    {
        // Set in the constructor, so callers can replace it after construction.
        Placeholder = "Search...";
        // Every Enter submission is forwarded, including repeats of the same query.
        Submitted += text => SearchRequested?.Invoke(text);
    }

    /// <summary>Raised when Enter is pressed, with the query text.</summary>
    [Description("Raised when Enter is pressed, with the query text.")]
    public event Action<string>? SearchRequested;

    protected override string PlaceholderToDraw(SKFont font, float width)
    {
        return TextElide.FitAtWord(Placeholder, font, width);
    }

    /// <summary>
    /// The placeholder exactly as drawn: whole words up to the same budget
    /// TextBox.OnDraw uses, elided only when a single word runs over.
    /// </summary>
    public string FittedPlaceholder
    {
        get
        {
            using var font = Theme.Current.Typography.Font(FontSize);
            return PlaceholderToDraw(font, Bounds.Width - PaddingLeft - PaddingRight);
        }
    }

    /// <summary>Text starts to the right of the search glyph.</summary>
    protected override float PaddingLeft => 34f;

    /// <summary>Room for the clear "x" once there is text.</summary>
    protected override float PaddingRight => Text.Length > 0 ? 32f : 10f;

    /// <summary>
    /// The zone starts 4px left of the drawn "x" and reaches the right edge.
    /// </summary>
    private float ClearZoneLeft => Bounds.Right - 30f;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Re-evaluated on every press. With no text the whole width belongs to the text field.
        _pressOnClear = Text.Length > 0 && e.Position.X >= ClearZoneLeft;
        if (_pressOnClear)
        {
            // Returning early keeps the caret and selection where they were.
            return; // The clear button isn't a text caret target.
        }
        base.OnPointerDown(e);
    }

    protected internal override void OnClick()
    {
        if (_pressOnClear)
        {
            // The text is cleared before base.OnClick runs, so the base sees the empty field.
            Text = "";
            _pressOnClear = false;
        }
        base.OnClick();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);

        var theme = Theme.Current;
        var color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        // The 15px glyph spans 10 to 25px from the left, clear of the 34px text start.
        var glyph = SKRect.Create(Bounds.Left + 10f, Bounds.MidY - GlyphSize / 2f,
            GlyphSize, GlyphSize);
        IconRenderer.Draw(canvas, IconGlyph.Search, glyph, color, 1.5f);

        if (Text.Length > 0)
        {
            // The "x" is drawn only while there is text, matching the wider right padding and the
            // clear zone.
            var clear = SKRect.Create(Bounds.Right - 26f, Bounds.MidY - GlyphSize / 2f,
                GlyphSize, GlyphSize);
            IconRenderer.Draw(canvas, IconGlyph.Close, clear, color, 1.5f);
        }
    }
}
