/*
 * Shows a placeholder page: the destination's title, with a note about what it will do beneath it,
 * both inset 24 from the page's edges.
 */
using SkiaSharp;

namespace Ixrito.Communications.Shared;

/// <summary>
/// A "not built yet" page: the destination's title over a line saying what
/// it will do.
/// </summary>
public sealed class StubPage : Panel, ICollapseAware
{
    public float CollapseWidth { get; set; }

    private readonly TextBlock _title = new() { FontSize = 15f };
    private readonly TextBlock _note = new() { FontSize = 12.5f };

    public StubPage(string destination, string whatItWillDo)
    {
        _title.Text = destination;
        _note.Text = whatItWillDo;
        Children.Add(_title);
        Children.Add(_note);
    }

    public override void Layout()
    {
        // A page narrower than the two pads clamps to width 0, so the check below catches it
        // together with zero height, and both texts get empty rectangles.
        float pad = 24f, width = Math.Max(0, Bounds.Width - pad * 2);
        if (width <= 0 || Bounds.Height <= 0)
        {
            _title.Arrange(SKRect.Empty);
            _note.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        _title.Arrange(SKRect.Create(Bounds.Left + pad, Bounds.Top + pad, width, 22f));
        // The note's top is 28 below the title's top, which leaves 6 under the title's 22-high
        // box. For example, a page at top 0 puts the title at 24 and the note at 52.
        _note.Arrange(SKRect.Create(Bounds.Left + pad, Bounds.Top + pad + 28f, width, 40f));
        base.Layout();
    }
}
