using SkiaSharp;

namespace Ixrito;

/// <summary>A pointer (mouse or pen) event in the renderer's logical-pixel space, y down from the top-left.</summary>
public readonly record struct PointerEvent(SKPoint Position, PointerButton Button, KeyModifiers Modifiers = KeyModifiers.None);
