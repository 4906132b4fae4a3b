using SkiaSharp;

namespace Ixrito;

/// <summary>
///   Represents a styled text run used in rich text.
/// </summary>
/// <param name="Text">The literal text content of the run.</param>
/// <param name="Style">The formatting style to apply to the text run.</param>
/// <param name="LinkUrl">The destination URL when this run represents a hyperlink.</param>
/// <param name="Color">The optional foreground color override for this run.</param>
public readonly record struct RichTextRun(
  string Text,
  RichTextStyle Style = RichTextStyle.None,
  string? LinkUrl = null,
  SKColor? Color = null) {
}
