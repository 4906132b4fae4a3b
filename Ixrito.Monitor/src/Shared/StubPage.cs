using Ixrito.Markup;

namespace Ixrito.Monitor.Shared;

/// <summary>
/// A body page for a stubbed destination: it names the page and what it will do.
/// Vertical stack, 24 indent; collapses when unmeasured.
/// </summary>
public sealed class StubPage : Panel, ICollapseAware
{
    private readonly TextBlock _title = new() { FontSize = 15f };
    private readonly TextBlock _note = new() { FontSize = 12.5f };

    public StubPage(string destination, string whatItWillDo)
    {
        _title.Text = destination;
        _note.Text = whatItWillDo;
        Children.Add(_title);
        Children.Add(_note);
    }

    public float CollapseWidth { get; set; }

    public override void Layout()
    {
        // 24 of indent on each side, so the text is 48 narrower than the page; widths under 48
        // give zero.
        var inner = MathF.Max(0f, Bounds.Width - 48f);
        // Both blocks are arranged empty on collapse so they stop drawing at their last spot.
        if (inner <= 0f || Bounds.Height <= 0f)
        {
            _title.Arrange(SkiaSharp.SKRect.Empty);
            _note.Arrange(SkiaSharp.SKRect.Empty);
            base.Layout();
            return;
        }
        _title.Arrange(SkiaSharp.SKRect.Create(Bounds.Left + 24f, Bounds.Top + 24f, inner, 22f));
        // The note starts 28 below the title's top, leaving 6 under the 22-high title.
        _note.Arrange(SkiaSharp.SKRect.Create(Bounds.Left + 24f, Bounds.Top + 24f + 28f, inner, 56f));
        base.Layout();
    }
}
