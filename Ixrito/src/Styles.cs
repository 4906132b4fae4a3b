using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A button's visual role. Primary fills with Accent, Secondary with Surface and a border,
/// Subtle fills with nothing until hovered, Destructive draws a Secondary button in the
/// failure colour. The other names are the ones callers use for the same four looks.
/// </summary>
public enum ButtonVariant
{
    Primary,
    Secondary,
    Subtle,
    Destructive,

    // Accent-filled.
    Accent = Primary,
    Solid = Primary,
    Default = Primary,

    // Surface-filled with a border.
    Outline = Secondary,
    Outlined = Secondary,
    Neutral = Secondary,
    Soft = Secondary,
    Toggle = Secondary,
    SecondaryAccent = Secondary,

    // No fill until hovered.
    Ghost = Subtle,
    Quiet = Subtle,
    Plain = Subtle,
    Text = Subtle,
    Tertiary = Subtle,

    Danger = Destructive,
}

/// <summary>
/// How an element places itself along one axis of the slot its container offers. Stretch (the
/// default) fills the slot; Start, Center and End take the resolved size request.
/// </summary>
public enum Alignment
{
    Stretch,
    Start,
    Center,
    End,

    /// <summary>Content at the start of a row, centred across it.</summary>
    CenterLeft = Start,
}

/// <summary>How a container treats its children's size requests (see <see cref="LayoutContract"/>).</summary>
public enum ChildLayoutStyle
{
    /// <summary>Each child fills or aligns inside the one slot the container offers.</summary>
    Slot,
    /// <summary>Children are placed in the cells of an array (Grid).</summary>
    Cells,
    /// <summary>Children keep their own size along the stacking axis (StackPanel).</summary>
    Stacked,
    /// <summary>Children are placed where their Bounds say (Canvas, Panel).</summary>
    Free,
    /// <summary>Children wrap in rows (WrapPanel).</summary>
    Flow,

    Stack = Stacked,
    Column = Stacked,
    Manual = Free,
}

/// <summary>The mouse cursor an element asks for while it is hovered.</summary>
public enum CursorType
{
    Default,
    /// <summary>The pointing hand over something clickable.</summary>
    Pointer,
    /// <summary>The text I-beam.</summary>
    Text,
    /// <summary>East-west resize, for a splitter between side-by-side panes.</summary>
    ResizeEw,
    /// <summary>North-south resize, for a splitter between stacked panes.</summary>
    ResizeNs,
    Crosshair,

    Arrow = Default,
    Hand = Pointer,
    IBeam = Text,
    HorizontalSplit = ResizeEw,
    ResizeHorizontal = ResizeEw,
    VerticalSplit = ResizeNs,
}

/// <summary>The curve family of popup and dialog entrances (<see cref="Easing.Entrance"/>).</summary>
public enum EasingStyle
{
    Standard,
    Emphasized,
}

/// <summary>How an <see cref="Expander"/> draws its header.</summary>
public enum ExpanderHeaderStyle
{
    /// <summary>A surface with a leading chevron, the glyph when set, and the title.</summary>
    Card,
    /// <summary>An uppercase muted label with a trailing chevron and no surface.</summary>
    SectionLabel,
    /// <summary>The section-label header of a main view's blade.</summary>
    Strong = SectionLabel,
}

/// <summary>
/// One elevation's two-layer shadow: a key layer moved down by <see cref="KeyOffsetY"/> and
/// blurred by <see cref="KeyBlur"/>, and an ambient layer around the surface.
/// </summary>
public readonly record struct ShadowToken(SKColor KeyColor, float KeyOffsetY, float KeyBlur, SKColor AmbientColor, float AmbientBlur);

/// <summary>A coloured run of text by absolute offsets: a syntax span, an underline or a highlight.</summary>
public readonly record struct TextSpan(int Start, int Length, SKColor Color);

/// <summary>A record endpoint as it crosses: the kind and the record's id within it (null until one is picked).</summary>
public readonly record struct EndpointValue(string Kind, string? Id);
