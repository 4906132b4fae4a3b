using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.DataFactory;
using Ixrito.Markup;

namespace Ixrito.DataFactory;

/// <summary>
/// The Data Factory app window.
///
/// <para><b>Layout</b>: the rail is the window's only vertical chrome and runs the full
/// height; the page is the single column to its right, above the status bar.</para>
///
/// <para><b>Why pages are mounted rather than swapped</b>: a page's grid is its own
/// selection, filters and scroll. Swapping children out would forget all of that on
/// every switch back, and would make the header's actions depend on which child happened
/// to be last.</para>
/// </summary>
public sealed class DataFactoryShell : ModuleShell
{
    /// <summary>
    /// Rail item name compared ordinally against the name RailAction reports; the "New pipeline"
    /// rail entry and the action row both raise NewPipelineInvoked.
    /// </summary>
    public const string NewPipelineAction = "newPipeline";

    /// <summary>The rail collapses to icons on a laptop screen. Below 900pt it was rows
    /// of labels the whole width of them, which is most of a 13".</summary>
    public const float RailCompactBelow = 900f;

    /// <summary>
    /// Fixed height of the bottom row; the page row takes the rest of the window height.
    /// </summary>
    public const float StatusBarHeight = 26f;

    private readonly Panel _content = new Panel();

    public ShellDescription? Description { get; }
    public StatusBar Status { get; } = new StatusBar { Text = "" };
    public event Action? NewPipelineInvoked;

    /// <summary>
    /// Below this width the base shell is asked to force the rail into its compact, icon-only form.
    /// </summary>
    protected override float? RailForcedCompactBelow => RailCompactBelow;

    private static NavigationView Rail() => new NavigationView
    {
        ShowModeToggle = true,
        DisplayMode = NavigationDisplayMode.ExpandetteDocked,
        BottomItemCount = 1,
        Items =
        {
            new NavigationItem { Glyph = IconGlyph.Add,           Text = "New pipeline" },
            new NavigationItem { Glyph = IconGlyph.Home,          Text = "Home" },
            new NavigationItem { Glyph = IconGlyph.Workflow,      Text = "Pipelines" },
            new NavigationItem { Glyph = IconGlyph.Edit,          Text = "Builder" },
            new NavigationItem { Glyph = IconGlyph.BookDocumented, Text = "Notebooks" },
            new NavigationItem { Glyph = IconGlyph.Table,         Text = "Datasets" },
            new NavigationItem { Glyph = IconGlyph.Link,          Text = "Linked services" },
            new NavigationItem { Glyph = IconGlyph.Clock,         Text = "Triggers" },
            new NavigationItem { Glyph = IconGlyph.Chart,         Text = "Monitoring" },
            new NavigationItem { Glyph = IconGlyph.Warning,       Text = "Alerts" },
            new NavigationItem { Glyph = IconGlyph.Settings,      Text = "Settings" },
        },
    };

    public DataFactoryShell() : this(null) { }

    public DataFactoryShell(ShellDescription? description)
        : base(description is null ? Rail() : RailFromDocument(description, NavigationDisplayMode.ExpandetteDocked, true))
    {
        Description = description;
        // Only the built-in rail puts the action row first (index 0); a rail read from a
        // description reports -1, so no row is treated as the action row.
        ActionRowIndex = description is null ? 0 : -1;
        // Lead rows come from the description; with no description there are none, so the count is
        // 0 and the name list is empty.
        LeadRowCount = description?.Lead.Count ?? 0;
        LeadActionNames = new List<string>(description?.Lead.Select(a => a.Name) ?? Array.Empty<string>());

        // The action row and the rail's new-pipeline item raise the same event, so a listener sees
        // one signal whichever way it was asked.
        ActionRowInvoked += () => NewPipelineInvoked?.Invoke();
        RailAction += name =>
        {
            if (string.Equals(name, NewPipelineAction, StringComparison.Ordinal))
                NewPipelineInvoked?.Invoke();
            // Every other rail item is a page.
        };

        // Rows: [page | status bar]
        Rows.Add(GridLength.Star());
        // Two rows: row 0 for the page (star), row 1 for the status bar (fixed). The rail spans
        // both.
        Rows.Add(GridLength.Pixels(StatusBarHeight));

        // Rail at row 0, column 0, spanning 2 rows, so it runs the full height beside the status
        // bar.
        Add(Nav, 0, 0, 2, 1);
        Add(_content, 0, 1, 1, 1);
        Add(Status, 1, 1, 1, 1);
    }

    /// <summary>
    /// Pages are added to and removed from the content panel rather than swapped, so each keeps its
    /// own state while mounted.
    /// </summary>
    protected override void MountPage(UiElement page) => _content.Children.Add(page);
    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    public override void Layout()
    {
        // The base pass runs first and places the content panel, so the pages below fill its new
        // bounds rather than the previous ones.
        base.Layout();
        // Pages are stacked inside the content panel but always fill it; only the active
        // one is visible. Giving the rest the same deliberate rect means the layout
        // survives a page being switched to for the first time after construction.
        foreach (var child in _content.Children)
        {
            child.Arrange(_content.Bounds);
            child.Layout();
        }
    }
}
