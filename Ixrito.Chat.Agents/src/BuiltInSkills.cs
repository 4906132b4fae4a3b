using Microsoft.Agents.AI;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Skills the product ships in its binary, so an operator can audit exactly what
/// instruction text reaches a model.
///
/// Compiled in rather than file-backed because these are the product's own how-to, not
/// user-editable: a solution gets them automatically, and a user has no reason to disable
/// guidance that decides how the screens get built.
/// </summary>
public static class BuiltInSkills
{
    /// <summary>
    /// The resource names here must match the names the body text tells the model to read, or those
    /// reads find nothing.
    /// </summary>
    public static AgentSkill IxritoControls { get; } = new AgentInlineSkill(
        "ixrito-controls",
        "Build and render screens with the Ixrito control library. Use when asked to create, edit, lay out or review a form, screen, dialog or component in a Ixrito solution, or when a render looks wrong.",
        Body)
        .AddResource("layout-traps", Traps)
        .AddResource("fluent-conventions", Fluent);

    /// The one tool a model must be holding before it is offered this skill. Without it the
    /// instructions tell the model to do a thing it has no way to do — it produces no form,
    /// reports a clean pass, and never notices.
    public const string ControlsRequiredTool = "list_controls";

    /// <summary>
    /// Whether a built-in skill should be shown to a model holding
    /// <paramref name="mountedTools"/>.
    ///
    /// Only <see cref="IxritoControls"/> gates; the rest are unconditional.
    /// </summary>
    public static bool AppliesTo(AgentSkill skill, IReadOnlyCollection<string> mountedTools) =>
        skill.Frontmatter.Name != IxritoControls.Frontmatter.Name
        || mountedTools.Contains(ControlsRequiredTool);

    /// <summary>
    /// Every built-in skill must be listed here to be offered at all; AppliesTo then filters this
    /// list per model.
    /// </summary>
    public static IReadOnlyList<AgentSkill> All { get; } = [IxritoControls];

    /// <summary>
    /// Step 1 relies on ControlsRequiredTool; renaming that tool means updating this text too.
    /// </summary>
    private const string Body = """
        Ixrito screens are built from a fixed control library and rendered offscreen
        with SkiaSharp. You can see what you built — use that.

        1. Call `list_controls` FIRST, every time. It is the only authority on valid
           control and property names for THIS solution, and it includes components the
           solution defines itself. A write naming anything else is refused outright, so
           guessing a control name wastes the call.
        2. Author with `create_form`, then `add_element` and `set_property`.
        3. Call `render_form` and LOOK at the image. A form that validates is not a form
           that looks right; never report a screen as done without rendering it.
        4. Call `render_form_widths` and check narrow and wide. The UI is immediate-mode
           with no layout engine, so right-anchored elements overdraw left-anchored ones
           and fixed-width cards collapse. Bugs here are invisible at the default width.
        5. If something looks wrong, read the `layout-traps` resource before changing
           code — most layout surprises here are one of a handful of known causes.

        Read `layout-traps` when a render is wrong, and `fluent-conventions` when
        deciding spacing, corners or surface treatment. Do not read either pre-emptively.
        """;

    /// <summary>
    /// Loaded only on request through read_skill_resource, so this text costs nothing until a
    /// render looks wrong.
    /// </summary>
    private const string Traps = """
        # Layout traps — the causes that actually recur

        ## An "empty" text control still draws
        Setting a text control's content to empty does NOT hide it. Text controls draw at the
        origin and floor their own height, so an emptied label leaves a gap and can paint over
        what is beneath it. To hide something, REMOVE it from `Children` — do not blank it.

        ## Parked controls keep painting
        A control swapped out of view but left in the tree still renders. When changing pages or
        modes, unmount the old content rather than merely hiding it.

        ## Monospace is not guaranteed
        Asking for a font family that is not installed does not fail — it silently substitutes a
        proportional face. Verify a property of the resolved font, never that the object exists.

        ## Full-frame diffs cannot see small elements
        A change smaller than a few hundred pixels is invisible in a full-screen comparison. If
        the thing under test is a chip, a badge or a highlight, render it in its own frame where
        it IS the frame.

        ## Collapse breaks in BOTH directions
        Check narrow AND wide. Widening reveals stretched or orphaned elements just as narrowing
        reveals overlap. Fix patterns: clip left-hand groups before right-anchored blocks; stack
        side-by-side cards vertically below a breakpoint; drop non-essential right-hand labels
        when cramped; clip card bodies so wrapped text cannot overrun.

        ## Scroll content settles on the second pass
        An offscreen render of a scrolling surface needs two render passes before it is stable.
        A single pass can capture content mid-layout.
        """;

    /// <summary>
    /// Also on-demand; the body tells the model not to read it pre-emptively.
    /// </summary>
    private const string Fluent = """
        # Ixrito Fluent conventions

        ## Surface taxonomy
        The treatment follows what the surface IS, not how it looks best in isolation:
        - **Inline surfaces** — content that sits within the page flow: flush, no rounding.
        - **Overlay surfaces** — dialogs, popovers, menus, anything floating above content:
          rounded, with a clear edge against what it covers.

        Applying overlay treatment to an inline surface is the single commonest drift, and it
        reads as decoration rather than as structure.

        ## Spacing
        A 4px ramp: 4, 8, 12, 16, 24, 32. Nothing between the rungs. Spacing carries hierarchy —
        related things sit one rung apart, unrelated things two or more. Uniform spacing
        everywhere flattens the structure and is a common cause of a screen reading as "busy"
        when nothing is individually wrong.

        ## Chrome
        Chrome is not a destination. Toggles, mode switches and affordances belong visually
        subordinate to the content they act on; a control that competes with the content for
        attention is misweighted regardless of its own styling.
        """;
}
