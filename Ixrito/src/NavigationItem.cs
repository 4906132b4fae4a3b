using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Single nav item; the row component of NavigationView.</summary>
public sealed class NavigationItem
{
	/// <summary>Item caption.</summary>
	[Description("Item caption.")]
	public string Text { get; set; } = "";
	/// <summary>Leading glyph.</summary>
	[Description("Leading glyph.")]
	public IconGlyph Glyph { get; set; } = IconGlyph.None;
	/// <summary>Tint for the glyph; null follows the item's state color. Selected/disabled states keep their colors so tints never fight the indicator.</summary>
	[Description("Tint for the glyph; null follows the item's state color. Selected/disabled states keep their colors so tints never fight the indicator.")]
	public SKColor? GlyphColor { get; set; }
	/// <summary>The group this item belongs to. A heading draws above the first item of each run of one group — uppercase caps when Expanded, a hairline rule when Compact. Empty = ungrouped; pinned bottom items never head a group.</summary>
	[Description("The group this item belongs to. A heading draws above the first item of each run of one group — uppercase caps when Expanded, a hairline rule when Compact. Empty = ungrouped; pinned bottom items never head a group.")]
	public string Group { get; set; } = "";
}
