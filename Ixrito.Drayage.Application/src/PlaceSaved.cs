namespace Ixrito.Drayage.Application;

/// <summary>
/// <see cref="PlaceSaved"/> is the outcome of a place-save send — the stored <see cref="Place"/>
/// when the save succeeds, or a human-readable <see cref="Refusal"/> when it is refused.
/// When <see cref="Refusal"/> is <c>null</c>, <see cref="Place"/> is the stored place and
/// <see cref="ReferenceEntry"/> may carry the matching <see cref="LocodeEntry"/>.
/// </summary>
/// <param name="Place">The stored <see cref="Place"/>; <c>null</c> on a refusal.</param>
/// <param name="Refusal">
/// A human-readable description of the refusal, or <c>null</c> when the save succeeded.
/// </param>
/// <param name="ReferenceEntry">
/// The reference <see cref="LocodeEntry"/>, or <c>null</c> when none was found.
/// </param>
public sealed record PlaceSaved(Place? Place, string? Refusal = null, LocodeEntry? ReferenceEntry = null)
{
    /// <summary>
    /// <see cref="Stored"/> reports whether the place-save send stored a place —
    /// <c>Place != null</c>.
    /// </summary>
    public bool Stored => Place is not null;
}
