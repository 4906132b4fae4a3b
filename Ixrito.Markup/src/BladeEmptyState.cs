using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A blade with no record open: the family title, the entity count and one short task line, on
/// the blade's own ground, laid over the whole of the blade's cell so the resting record parts
/// beneath it do not show through.
/// </summary>
public sealed class BladeEmptyState : UiElement
{
    private readonly Func<SKRect?> _cell;

    /// <param name="cell">The bounds of the blade region's cell, read at every layout; null lays the
    /// state over the bounds its container gives it.</param>
    public BladeEmptyState(Func<SKRect?> cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        _cell = cell;
        Children.Add(Title);
        Children.Add(Count);
        Children.Add(Body);
        Children.Add(Rule);
    }

    public TextBlock Title { get; } = new() { FontSize = MainViewFrame.Measures.EmptyTitleSize, Bold = true };

    public TextBlock Count { get; } = new() { FontSize = MainViewFrame.Measures.EmptyCountSize };

    public TextBlock Body { get; } = new() { FontSize = MainViewFrame.Measures.EmptyBodySize };

    /// <summary>The blade's rule line while no record is open: the state covers the line itself.</summary>
    public TextBlock Rule { get; } = new() { FontSize = MainViewFrame.Measures.EmptyBodySize };

    public override void Layout()
    {
        if (_cell() is { Width: > 0, Height: > 0 } cell) Place(cell);
        var inset = MainViewFrame.Measures.BladeInset;
        var width = Math.Max(0f, Bounds.Width - 2f * inset);
        var y = Bounds.Top + inset;
        foreach (var part in Children.OfType<TextBlock>())
        {
            // An empty part takes no band, so a state without a count closes the gap.
            part.IsVisible = part.Text.Length > 0;
            if (!part.IsVisible) continue;
            part.ArrangeExact(SKRect.Create(Bounds.Left + inset, y, width, 0));
            part.Layout();
            y = part.Bounds.Bottom + MainViewFrame.Measures.EmptyGap;
        }
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        Title.Color = theme.Color.Text;
        Count.Color = theme.Color.TextMuted;
        Body.Color = theme.Color.TextMuted;
        Rule.Color = theme.Color.TextDisabled;
        using var ground = new SKPaint { Color = theme.Color.Surface };
        canvas.DrawRect(Bounds, ground);
    }
}
