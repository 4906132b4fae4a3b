namespace Ixrito.Markup;

/// <summary>
/// A non-structural resizing hint: one track of a <see cref="Grid"/> or <see cref="Table"/> the
/// editor may resize by dragging, while the rendered output stays exactly as declared. This is
/// metadata the editor reads and writes back.
/// </summary>
public sealed record PatternResizableTrack(
    int? Column = default, int? Row = default, float Min = 0f, float Max = 0f, string? Note = null)
{
    /// <summary>The track's column index; null when <see cref="Row"/> names it.</summary>
    public int? Column { get; init; } = Column;

    /// <summary>The track's row index — set instead of <see cref="Column"/> for tracks that
    /// resize vertically; null for column tracks.</summary>
    public int? Row { get; init; } = Row;

    /// <summary>The editor's floor for this track; drag-resizing never takes a track under it.
    /// Zero means no floor.</summary>
    public float Min { get; init; } = Min;

    /// <summary>The editor's ceiling for this track; zero means no ceiling.</summary>
    public float Max { get; init; } = Max;

    /// <summary>A note for the editor about the track; null when the track is
    /// self-explanatory.</summary>
    public string? Note { get; init; } = Note;
}
