using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>The linked-folders dialog's body: a header row over the folder list and its actions.</summary>
public sealed class ChatFoldersPage : Panel, IDialogContent
{
    private UiElement? _header;
    private UiElement? _content;

    /// <summary>The title row.</summary>
    public UiElement? Header
    {
        get => _header;
        set => Swap(ref _header, value);
    }

    /// <summary>The folders and their actions, below the header.</summary>
    public UiElement? FolderContent
    {
        get => _content;
        set => Swap(ref _content, value);
    }

    private void Swap(ref UiElement? slot, UiElement? value)
    {
        if (slot != null) Children.Remove(slot);
        slot = value;
        if (value != null) Children.Add(value);
    }

    public float PreferredHeight =>
        Math.Max(36, _header?.SizeRequest.Height ?? 0) + 10 + Math.Max(120, _content?.SizeRequest.Height ?? 0);

    public override void Layout()
    {
        float headerHeight = Math.Max(36, _header?.SizeRequest.Height ?? 0);
        _header?.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, headerHeight));
        _content?.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top + headerHeight + 10, Bounds.Width,
            Math.Max(0, Bounds.Height - headerHeight - 10)));
        base.Layout();
    }
}
