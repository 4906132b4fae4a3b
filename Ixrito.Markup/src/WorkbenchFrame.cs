using System.Linq;

namespace Ixrito.Markup;

/// <summary>
/// The A-005 Canvas Workbench chrome — the cross-app reference frame (spec §12.3@0.0.16) —
/// loaded from the blessed <c>canvas-workbench</c> pattern through
/// <see cref="PatternLibrary.LoadPattern"/> and filled with the caller's content: the app's
/// surface region plus the directly-passed chrome regions nav/aside/foot. The frame collapses
/// regions the app leaves unfilled AFTER every fill, including the directly-passed chrome ones,
/// so they participate in the same rule as the frame's own.
/// Named accessors mirror the region slots; the one defined interaction is the header
/// CommandBar's <see cref="CommandInvoked"/> passthrough.
/// </summary>
public sealed class WorkbenchFrame
{
    /// <summary>
    /// Everything public reads from this composed frame. The wrapper keeps no state of its own
    /// apart from the CommandInvoked event.
    /// </summary>
    private readonly PatternFrameV2 _frame;

    private WorkbenchFrame(PatternFrameV2 frame)
    {
        _frame = frame;
    }

    /// <summary>
    /// Loads the blessed canvas-workbench pattern, fills its regions, and collapses the
    /// regions the app leaves unfilled. <paramref name="surface"/> is REQUIRED: every
    /// canvas workbench has a surface. The CommandBar resolves zero built-in commands
    /// (its items arrive via <see cref="ShowCommands"/>). <paramref name="nav"/>,
    /// <paramref name="aside"/> and <paramref name="foot"/> are the directly-passed
    /// chrome regions; they pass in already mounted, exactly like <paramref name="surface"/>.
    /// </summary>
    public static WorkbenchFrame Build(
        UiElement surface,
        UiElement? nav = null,
        UiElement? aside = null,
        UiElement? foot = null,
        ControlRegistry? registry = null)
    {
        System.ArgumentNullException.ThrowIfNull(surface);

        // The host resolves every entity command token to an empty list. Because of that, the
        // CommandBar starts with no items until ShowCommands is called.
        var frame = PatternFrameV2.Build(
            PatternLibrary.LoadPattern("canvas-workbench"),
            registry,
            new WorkbenchHost());

        // The wrapper is created before the event wiring so the ItemInvoked lambda can capture it
        // and raise its event.
        var bench = new WorkbenchFrame(frame);
        Fill(frame, "surface", surface);
        Fill(frame, "nav", nav);
        Fill(frame, "aside", aside);
        Fill(frame, "foot", foot);
        // Collapse must come after all four Fill calls. Collapsing earlier would hide regions that
        // were about to be filled, including the nav, aside and foot passed in directly.
        frame.CollapseUnfilled();

        // If the header component or its commandBar is missing, the frame is built without the
        // passthrough and CommandInvoked never fires.
        var header = frame.Component("header")?.Component?.Find<Ixrito.CommandBar>("commandBar");
        if (header is not null)
        {
            // The handler reads bench.CommandInvoked each time it runs. Subscribers added after
            // Build therefore still receive invocations.
            header.ItemInvoked += (name) => bench.CommandInvoked?.Invoke(name);
        }

        return bench;
    }

    private static void Fill(PatternFrameV2 frame, string region, UiElement? content)
    {
        // Null content, or a region the pattern has no slot for, leaves that slot empty so
        // CollapseUnfilled can remove it.
        if (content is not null && frame.Slot(region) is var host && host is not null)
        {
            host.Content = content;
        }
    }

    /// <summary>The content root — the frame's Grid, ready to mount.</summary>
    public Ixrito.Grid Root => _frame.Root;

    /// <summary>The composed frame, escape hatch for host-level access.</summary>
    public PatternFrameV2 Frame => _frame;

    /// <summary>The frame's construction problems (spec §5.5) — empty for a valid instance.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>The header's spanned CommandBar, forwarded as a named app event.</summary>
    public event System.Action<string>? CommandInvoked;

    /// <summary>Shows the frame's header text inputs: the title line and its small trailing counts label.</summary>
    public void ShowHeader(string title, string counts)
    {
        Set("header", "title", title);
        Set("header", "counts", counts);
    }

    /// <summary>The header CommandBar's items as plain tuples, so apps need not reference the
    /// CommandBarItem AC directly — the one defined frame interaction.</summary>
    public void ShowCommands(params (string Name, string Text, bool IsEnabled)[] commands)
    {
        // Passing no arguments gives an empty array, which clears the items. Only an explicit null
        // array throws.
        System.ArgumentNullException.ThrowIfNull(commands);
        var header = _frame.Component("header");
        if (header is null)
        {
            return;
        }

        if (!header.TrySetInputValue(
                "commandBar",
                commands.Select(c => new CommandBarItem { Name = c.Name, Text = c.Text, IsEnabled = c.IsEnabled }).ToList(),
                out var error))
        {
            // A rejected item list throws, and the message is prefixed with the component name.
            throw new MarkupException("header: " + error);
        }
    }

    private void Set(string region, string input, string value)
    {
        // Text-input failures are discarded, so a missing header or input leaves the frame
        // unchanged without raising an error.
        _frame.Component(region)?.TrySetInputFromText(input, value, out _);
    }

    private sealed class WorkbenchHost : IHostValues
    {
        /// <summary>
        /// Tokens are matched with an ordinal, case-sensitive prefix. Any other token yields null.
        /// </summary>
        public object? Resolve(string token)
        {
            // Entity command tokens resolve to an empty list: the frame's CommandBar
            // resolves zero built-in commands and gets its items through ShowCommands.
            return token.StartsWith("{entity.commands.", System.StringComparison.Ordinal)
                ? System.Array.Empty<HostCommand>()
                : null;
        }
    }
}
