using SkiaSharp;

namespace Ixrito.Drayage.Shared;

/// <summary>
/// A destination that has no page yet: its name and what it will do.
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

    /// <summary>The destination this page stands in for.</summary>
    public string Destination => _title.Text;

    public float CollapseWidth { get; set; }

    public override void Layout()
    {
        // Text is inset 24 on each side, so a page 48 or narrower has no room and both blocks are
        // collapsed to an empty rect.
        float width = Math.Max(0f, Bounds.Width - 48f);
        if (width <= 0f || Bounds.Height <= 0f)
        {
            _title.Arrange(SKRect.Empty);
            _note.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        _title.Arrange(SKRect.Create(Bounds.Left + 24f, Bounds.Top + 24f, width, 22f));
        // The note starts 28 below the title's top: the 22-high title plus a 6 gap.
        _note.Arrange(SKRect.Create(Bounds.Left + 24f, Bounds.Top + 24f + 28f, width, 56f));
        base.Layout();
    }
}
