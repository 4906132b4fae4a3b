using Ixrito.Administration.Shared;
using Ixrito.Markup;

namespace Ixrito.Administration;

/// <summary>
/// Administration's Overview, drawn in the workbench frame's own chrome. Its
/// content is a stub naming what the page will do.
/// </summary>
public sealed class AdministrationOverviewPage : Panel
{
    private readonly WorkbenchFrame _frame;

    /// <summary>The page with what currently stands where its content will live.</summary>
    /// <param name="whatItWillDo">What the page will do, shown by its stub.</param>
    public AdministrationOverviewPage(string whatItWillDo)
    {
        // Content is set before Build, because the frame wraps this instance.
        Content = new StubPage("Overview", whatItWillDo);
        // Administration's shell is its own (the sidebar and the top bar's
        // environment selector), so the frame gets nothing but the content.
        _frame = WorkbenchFrame.Build(Content);
        // The page header carries the title, with no count.
        _frame.ShowHeader("Overview", "");
        Children.Add(_frame.Root);
    }

    /// <summary>The content view.</summary>
    public StubPage Content { get; }

    /// <summary>The chrome's declared pattern — the honesty review's Shape check.</summary>
    public string Pattern => _frame.Frame.Pattern.Id;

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
