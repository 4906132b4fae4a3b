using System;

namespace Ixrito.Chat;

/// <summary>
/// Vertical rhythm for chat markdown rendering. Heading spacing derives from the
/// paragraph gap, keeping it proportional across presets. Line height is a
/// multiplier; the spacing values are CSS pixels.
/// </summary>
public sealed record ChatDensity(float LineHeight, float ParagraphSpacing, float ListItemSpacing, float MessageSpacing)
{
    /// <summary>Heading spacing above a block's spans: twice the paragraph gap.</summary>
    public float HeadingSpacingAbove => MathF.Round(ParagraphSpacing * 2f);

    /// <summary>Heading spacing below a block's spans: 70% of the paragraph gap.</summary>
    public float HeadingSpacingBelow => MathF.Round(ParagraphSpacing * 0.7f);

    /// <summary>Gap after a code block (2/3 of the message gap).</summary>
    public float CodeBlockSpacing => MathF.Round(MessageSpacing * 0.67f);

    /// <summary>Dense, tight rhythm.</summary>
    public static ChatDensity Compact { get; } = new(LineHeight: 1.4f, ParagraphSpacing: 6f, ListItemSpacing: 4f, MessageSpacing: 12f);

    /// <summary>Readable default.</summary>
    public static ChatDensity Comfortable { get; } = new(LineHeight: 1.55f, ParagraphSpacing: 10f, ListItemSpacing: 6f, MessageSpacing: 18f);

    /// <summary>Airy, for long working sessions.</summary>
    public static ChatDensity Relaxed { get; } = new(LineHeight: 1.7f, ParagraphSpacing: 14f, ListItemSpacing: 8f, MessageSpacing: 24f);

    /// <summary>The preset with the given name; unknown names are null.</summary>
    public static ChatDensity? Preset(string name) => name switch
    {
        "Compact" => Compact,
        "Comfortable" => Comfortable,
        "Relaxed" => Relaxed,
        _ => null,
    };

    /// <summary>The preset this exactly matches, else "Custom".</summary>
    public string PresetName =>
        Equals(Compact) ? nameof(Compact) : Equals(Comfortable) ? nameof(Comfortable) : Equals(Relaxed) ? nameof(Relaxed) : "Custom";
}
