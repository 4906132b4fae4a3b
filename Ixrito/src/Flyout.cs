using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A light-dismiss popup holding one <see cref="Content"/> element, shown under (or, without room,
/// over) an anchor element by <see cref="ShowAt"/>. A press outside it or Escape closes it.
/// </summary>
public class Flyout : Panel
{
    private UiElement? _content;
    private UiElement? _anchor;

    [Description("The element the flyout shows, at its own Bounds size.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            if (ReferenceEquals(_content, value)) return;
            if (_content is not null) Children.Remove(_content);
            _content = value;
            if (value is not null) Children.Add(value);
        }
    }

    [Description("Inset between the flyout's edge and its content.")]
    public float Padding { get; set; } = 8f;

    /// <summary>True while the flyout is open in a scene.</summary>
    public bool IsOpen => Scene is { } scene && scene.OpenPopups.Contains(this);

    /// <summary>Raised when the flyout closes, however it closes.</summary>
    public event Action? Closed;

    /// <summary>Opens the flyout next to <paramref name="anchor"/> in the anchor's scene; no-op when already open or the anchor is in no scene.</summary>
    public void ShowAt(UiElement anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (anchor.Scene is not { } scene || IsOpen) return;
        _anchor = anchor;
        CornerRadius = Theme.Current.CornerRadius.Medium;
        scene.OpenPopup(this, () => Closed?.Invoke(), lightDismiss: true);
    }

    /// <summary>Closes the flyout if it is open.</summary>
    public void Hide()
    {
        if (IsOpen) Scene!.ClosePopup(this);
    }

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    public override void Layout()
    {
        var size = _content?.SizeRequest ?? SKSize.Empty;
        float width = size.Width + Padding * 2, height = size.Height + Padding * 2;
        var anchor = _anchor?.Bounds ?? Bounds;
        var root = Scene?.Root?.Bounds ?? SKRect.Create(0, 0, float.MaxValue / 4, float.MaxValue / 4);
        float top = anchor.Bottom + 4f;
        // Without room below, the flyout opens above the anchor.
        if (top + height > root.Bottom - 4f && anchor.Top - 4f - height >= root.Top + 4f)
            top = anchor.Top - 4f - height;
        float left = Math.Clamp(anchor.Left, root.Left + 4f, Math.Max(root.Left + 4f, root.Right - width - 4f));
        Place(SKRect.Create(left, top, width, height));
        _content?.ArrangeExact(SKRect.Create(Bounds.Left + Padding, Bounds.Top + Padding, size.Width, size.Height));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
        base.OnDraw(canvas);
        using var border = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = Theme.Current.Color.Border, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
    }
}
