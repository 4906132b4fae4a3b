using Ixrito.Administration.Shared;
using Ixrito.Markup;

namespace Ixrito.Administration;

/// <summary>
/// A full-width Administration page framed with its real chrome: a header
/// with the destination's title, the selectable areas above the content, and
/// the pattern's declaration.
/// </summary>
public sealed class AdministrationListPage : Panel
{
    private readonly MainViewFrame _frame;

    /// <summary>The page with what currently stands where its content will live.</summary>
    /// <param name="title">The destination's title.</param>
    /// <param name="waitingOn">What the page is waiting on, shown by its stub.</param>
    public AdministrationListPage(string title, string waitingOn)
    {
        // A blank title is refused, because it would give the header and the stub no name.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Title = title;
        Content = new StubPage(title, waitingOn);
        // A full-width page has no selectable areas of its own yet, so its
        // framing is declared empty, with no primary action and no blade.
        // It passes no control registry.
        _frame = MainViewFrame.Build(Content, new Panel(), new Panel());
        // The empty strings leave the header with no count and no subtitle.
        _frame.ShowHeader(title, "", "");
        _frame.HidePrimary();
        _frame.NoBlade();
        Children.Add(_frame.Root);
    }

    /// <summary>What this destination is for.</summary>
    public string Title { get; }

    /// <summary>The content view, for the harness tests.</summary>
    public StubPage Content { get; }

    /// <summary>The declared pattern — the honesty review's Shape check.</summary>
    public string Pattern => _frame.Pattern;

    /// <summary>The frame's problems, for the harness tests.</summary>
    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <inheritdoc />
    public override void Layout()
    {
        // The frame root fills the whole page. The base layout runs afterwards for any other
        // children.
        _frame.Root.Arrange(Bounds);
        base.Layout();
    }
}
