using SkiaSharp;

namespace Ixrito;

/// <summary>
/// One labelled status category: a <see cref="Key"/>, the <see cref="Label"/> it reads as, its
/// <see cref="Tone"/>, and an optional <see cref="MenuLabel"/>.
/// </summary>
public sealed class StatusOption
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public StatusTone Tone { get; init; }
    public string? MenuLabel { get; init; }
}
