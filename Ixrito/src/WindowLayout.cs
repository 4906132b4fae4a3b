namespace Ixrito;

/// <summary>
/// Places the root element inside the window's client area according to its
/// horizontal and vertical alignment. A vertically centered root never starts
/// above the client area's top edge.
/// </summary>
public static class WindowLayout
{
    public static void ArrangeRoot(UiElement root, SkiaSharp.SKRect client)
    {
        SkiaSharp.SKSize size = root.ResolveSize(client.Size);
        float left = root.HorizontalAlignment switch
        {
            Alignment.Center => client.Left + (client.Width - size.Width) / 2f,
            Alignment.End => client.Right - size.Width,
            _ => client.Left,
        };
        // Only vertical Center is clamped. With a client height of 400 and a root 500 tall, the
        // root starts at client.Top rather than 50 above it, and the overflow all goes below.
        float top = root.VerticalAlignment switch
        {
            Alignment.Center => client.Top + System.MathF.Max(0f, (client.Height - size.Height) / 2f),
            Alignment.End => client.Bottom - size.Height,
            _ => client.Top,
        };
        root.Place(SkiaSharp.SKRect.Create(left, top, size.Width, size.Height));
    }
}
