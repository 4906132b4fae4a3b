using SkiaSharp;

namespace Ixrito.Communications.Shared;

/// <summary>
/// One overview metric: a label over a headline number, with an optional
/// volume-history sparkline on the right (hidden — set
/// <see cref="ShowSeries"/> false and the tile takes the whole card).
/// </summary>
public sealed class Tile : Card
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Stack;

    private readonly TextBlock _label = new() { FontSize = 11f, Bold = true };
    private readonly TextBlock _value = new() { FontSize = 24f };
    private readonly Ixrito.Charts.Sparkline _spark = new();

    public IReadOnlyList<double> Series { get; set; } = [];

    public bool ShowSeries { get; set; } = true;

    public Tile() { RaiseOnHover = true; Children.Add(_label); Children.Add(_value); Children.Add(_spark); }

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

    /// <summary>
    /// An empty series hides the sparkline even when ShowSeries is true.
    /// </summary>
    private bool DrawsSeries => ShowSeries && Series.Count > 0;

    public override void Layout()
    {
        float inset = 14f;
        float width = Bounds.Width - inset * 2;
        if (width <= 0 || Bounds.Height <= 0)
        {
            _label.Arrange(SKRect.Empty);
            _value.Arrange(SKRect.Empty);
            _spark.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        float left = Bounds.Left + inset;
        _label.Arrange(SKRect.Create(left, Bounds.Top + inset, width, 14f));
        _value.Arrange(SKRect.Create(left, Bounds.Top + inset + 18f, width, 30f));
        if (DrawsSeries)
        {
            // The values are pushed to the sparkline on each layout, so changing Series takes
            // effect at the next layout.
            _spark.SetValues(Series);
            // The sparkline is fixed at 64 by 18 whatever the tile's size.
            const float w = 64f, h = 18f;
            // Bottom right: the headline figure takes the top and the shape
            // of what it has done sits below it.
            _spark.Arrange(SKRect.Create(Bounds.Right - inset - w, Bounds.Bottom - inset - h, w, h));
        }
        else _spark.Arrange(SKRect.Empty);
        base.Layout();
    }
}
