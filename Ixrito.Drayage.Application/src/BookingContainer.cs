namespace Ixrito.Drayage.Application;

/// <summary>
/// One container a booking must carry: its size, its number when it has one, and `LineId` — the ledger's ID for the line,
/// when it has been saved.
///
/// `Seq` is the container's place in the booking's own numbering, so a booking may be saved with any of its lines struck out —
/// the list the operator owns is the planned containers that exist, not consecutive indices into it.
/// </summary>
/// <param name="BookingRef">The booking's own reference.</param>
/// <param name="Seq">Which container of how many — the line number (1-based); <c>Container 1 of 4</c> is line 1.</param>
/// <param name="Size">The container's size — its kind and height.</param>
/// <param name="Number">The container's number, when the steamship has assigned one; empty is a planned slot ("number not
/// given yet").</param>
/// <param name="LineId">The ledger's ID for this container line, or null for one not yet saved.</param>
public sealed record BookingContainer(string BookingRef, int Seq, string Size, string Number = "", string? LineId = null)
{
    /// <summary>The line's ledger ID, or <c>{BookingRef}:{Seq}</c> for a line that has none yet.</summary>
    public string Id => LineId ?? $"{BookingRef}:{Seq}";

    /// <summary>Whether the steamship has assigned this container a number.</summary>
    public bool Numbered => Number.Length > 0;
}
