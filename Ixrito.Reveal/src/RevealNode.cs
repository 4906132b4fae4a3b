using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>One control's footprint at the moment a reveal reads it: its id and its rect.</summary>
/// <param name="Id">This control's id.</param>
/// <param name="Rect">The control's bounds.</param>
public sealed record RevealNode(string Id, SKRect Rect);
