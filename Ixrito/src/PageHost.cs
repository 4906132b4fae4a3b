using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Shows exactly one page at a time, stretched to its bounds: the designer's
/// page dock is one of these, and switching pages is setting
/// <see cref="Content"/> rather than toggling each page's Visible — the
/// switcher says what it means, and the host keeps the invariant that one
/// page is up. The content is an ordinary element: anything that mounts it
/// works, and element-local state (a field being edited, a selection) is the
/// element's own and survives being swapped out and back.
/// </summary>
public sealed class PageHost : Panel, IMarkupChildren
{
    private UiElement? _content;

    /// <summary>The page shown. Stretched to <c>Bounds</c>; null shows
    /// nothing. Setting it mounts the new content and unmounts the old.</summary>
    [Description("The page shown; stretched to the host's bounds. Setting it mounts the new content and unmounts the old.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            // Reassigning the same page leaves the children untouched.
            if (ReferenceEquals(_content, value)) return;
            if (_content is not null) Children.Remove(_content);
            _content = value;
            // The Contains guard keeps a page already among the children from being added twice.
            if (_content is not null && !Children.Contains(_content)) Children.Add(_content);
        }
    }

    public IEnumerable<UiElement> MarkupChildren { get { if (_content is not null) yield return _content; } }

    public void AddMarkupChild(UiElement child)
    {
        // Markup can supply only one page. A second child is rejected instead of silently
        // replacing the first.
        if (_content is not null) throw new InvalidOperationException("A PageHost holds one page; a second child has nowhere to go.");
        Content = child;
    }

    /// <summary>Report the content's own height rather than the bounds this
    /// host was given — for a host inside a <see cref="ScrollView"/>, which
    /// sizes its content to its own extent.</summary>
    [Description("Report the content's own height rather than the bounds this host was given — for a host inside a ScrollView.")]
    public bool AutoSize { get; set; }

    public override void Layout()
    {
        // The page always gets the host's full bounds, whatever size it might ask for.
        Content?.Arrange(Bounds);
        base.Layout();
        // SelfSize reads Content's last-arranged height, so it has to be
        // read after that content has arranged itself this pass.
        if (AutoSize && Content is { } page)
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, page.Bounds.Height));
    }
}
