using SkiaSharp;

namespace Ixrito;

/// <summary>One command in a <see cref="CommandBar"/>.</summary>
public sealed class CommandBarItem
{
    /// <summary>Key raised with <see cref="CommandBar.ItemInvoked"/>; empty falls back to <see cref="Text"/>.</summary>
    public string Name { get; set; } = "";

    /// <summary>Command caption; empty renders a compact icon-only square.</summary>
    public string Text { get; set; } = "";

    /// <summary>Leading glyph.</summary>
    public IconGlyph Glyph { get; set; }

    /// <summary>Tint for the glyph; <c>null</c> follows the text color. Disabled commands keep the disabled color.</summary>
    public SKColor? GlyphColor { get; set; }

    /// <summary>Hover tooltip — give icon-only commands one so they stay discoverable.</summary>
    public string Tooltip { get; set; } = "";

    /// <summary>Whether the command is currently available; disabled items draw muted and ignore clicks.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Raised when the command is clicked.</summary>
    public event Action? Clicked;

    /// <summary>
    /// Only the bar raises this. Skipping disabled items is up to the caller, since nothing here
    /// checks IsEnabled.
    /// </summary>
    internal void RaiseClicked() => Clicked?.Invoke();

    /// <summary>
    /// An empty Name falls back to the caption. Two unnamed items with the same Text therefore
    /// raise the same key, and an icon-only item with neither set raises an empty key.
    /// </summary>
    internal string Key => Name.Length > 0 ? Name : Text;
}
