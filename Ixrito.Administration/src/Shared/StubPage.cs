/*
 * Shows a title and a note, both fixed at construction, as two stacked text blocks inset 24 pixels
 * from the page's left and top edges.
 */
namespace Ixrito.Administration.Shared;

using System;

using Ixrito;

using SkiaSharp;

/// <summary>
/// Placeholder for a not-yet-built page: header, and what the page will do.
/// </summary>
public sealed class StubPage : Panel, ICollapseAware
{
    private readonly TextBlock _title = new() { FontSize = 15 };

    private readonly TextBlock _note = new() { FontSize = 12.5f };

    public StubPage(string destination, string whatItWillDo)
    {
        _title.Text = destination;
        _note.Text = whatItWillDo;
        Children.Add(_title);
        Children.Add(_note);
    }

    public string Destination => _title.Text;

    public string Note => _note.Text;

    /// <inheritdoc />
    public float CollapseWidth { get; set; }

    /// <inheritdoc />
    public override void Layout()
    {
        // This leaves 24 pixels on each side; for example, a 300-wide page gives 252-wide blocks.
        // A page 48 pixels wide or less, or with no height, arranges both blocks to an empty rect.
        var width = MathF.Max(0, Bounds.Width - 48);
        if (width <= 0 || Bounds.Height <= 0)
        {
            _title.Arrange(SKRect.Empty);
            _note.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        _title.Arrange(SKRect.Create(Bounds.Left + 24, Bounds.Top + 24, width, 22));
        // The note starts 28 pixels below the title's top, which leaves 6 pixels under the
        // 22-pixel title.
        _note.Arrange(SKRect.Create(Bounds.Left + 24, Bounds.Top + 24 + 28, width, 56));
        base.Layout();
    }
}
