namespace Ixrito.Communications.Shared;

/// <summary>
/// One row of the overview's attention strip: a condition that needs a
/// decision, and the log filtered to find it.
/// </summary>
public sealed class AttentionRow : Card
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Stack;

    /// <summary>
    /// Hit testing is off on the text so clicks land on the card and reach OnClick.
    /// </summary>
    private readonly TextBlock _title = new() { FontSize = 12.5f, Bold = true, IsHitTestVisible = false };
    private readonly TextBlock _detail = new() { FontSize = 11.5f, IsHitTestVisible = false };

    public AttentionRow(string title, string detail, string target)
    {
        _title.Text = title;
        _detail.Text = detail;
        Target = target;
        RaiseOnHover = true;
        Children.Add(_title);
        Children.Add(_detail);
    }

    /// <summary>The log filter this row points at.</summary>
    public string Target { get; }

    /// <summary>Raised with <see cref="Target"/> when the row is clicked.</summary>
    public event Action<string>? Activated;

    /// <summary>
    /// Activated may have no subscribers, in which case a click does nothing.
    /// </summary>
    protected override void OnClick() => Activated?.Invoke(Target);

    public override void Layout()
    {
        // 10 of padding on each side, so a 200-wide card leaves 180 for the text.
        float pad = 10f, width = Bounds.Width - pad * 2;
        // When the card has no room, the children are collapsed to empty rects instead of being
        // given negative sizes.
        if (width <= 0 || Bounds.Height <= 0)
        {
            _title.Arrange(SkiaSharp.SKRect.Empty);
            _detail.Arrange(SkiaSharp.SKRect.Empty);
            base.Layout();
            return;
        }
        _title.Arrange(SkiaSharp.SKRect.Create(Bounds.Left + pad, Bounds.Top + pad, width, 16f));
        // The detail sits 18 below the title top, which leaves 2 between the 16-high title and the
        // detail.
        _detail.Arrange(SkiaSharp.SKRect.Create(Bounds.Left + pad, Bounds.Top + pad + 18f, width, 14f));
        base.Layout();
    }
}
