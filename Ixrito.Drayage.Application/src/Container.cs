namespace Ixrito.Drayage.Application;

/// <summary>
/// A container the yard works: its number (the steamship line's, stored normalised), size and type, line,
/// bill of lading, customer and terminal, the last free day and per diem, the chassis and genset under it,
/// and where it stands in its lifecycle.
/// </summary>
/// <param name="Num">The container number, normalised (<see cref="Normalise"/>).</param>
/// <param name="Size">The size and type as one string, one of <see cref="ContainerService.Sizes"/>.</param>
/// <param name="SteamshipLineOrganizationId">The steamship line that owns the box.</param>
/// <param name="Mbl">The master bill of lading.</param>
/// <param name="CustomerOrganizationId">The container's own customer.</param>
/// <param name="TerminalId">The terminal it stands at or comes from.</param>
/// <param name="LastFreeDay">The last day the terminal holds it free; null when not known.</param>
/// <param name="PerDiem">The per diem the line charges a day past free time.</param>
/// <param name="Chassis">The chassis number under it, or empty.</param>
/// <param name="Genset">The genset number on it, or empty.</param>
/// <param name="Status">Where it stands in the lifecycle (<see cref="Lifecycle"/>).</param>
/// <param name="ChangedAt">When the record last changed.</param>
/// <param name="PriorStatus">Where a held container was when the hold found it.</param>
/// <param name="OutGatedOn">The day it left the terminal.</param>
/// <param name="ReturnBy">The day it is due back; when empty, <see cref="ReturnDates.ReturnBy"/> works it out.</param>
public sealed record Container(
    string Num,
    string Size,
    string SteamshipLineOrganizationId,
    string Mbl,
    string CustomerOrganizationId,
    string TerminalId,
    DateOnly? LastFreeDay,
    decimal PerDiem,
    string Chassis,
    string Genset,
    ContainerStatus Status,
    DateTimeOffset? ChangedAt,
    ContainerStatus? PriorStatus,
    DateOnly? OutGatedOn,
    DateOnly? ReturnBy)
{
    /// <summary>
    /// A container (or chassis, or genset) number as it is stored and compared: letters and digits only,
    /// upper case, so <c>mscu 123456-7</c> and <c>MSCU1234567</c> are one number. Null or blank gives empty.
    /// </summary>
    public static string Normalise(string? num) =>
        num is null ? "" : string.Concat(num.Where(char.IsLetterOrDigit)).ToUpperInvariant();

    /// <summary>
    /// Free days left against <paramref name="today"/>: zero on the last free day, negative past it, null when
    /// no last free day is known.
    /// </summary>
    public int? LfdDays(DateOnly today) =>
        LastFreeDay is { } lfd ? lfd.DayNumber - today.DayNumber : null;

    /// <summary>
    /// The box as of <paramref name="today"/>: its own return date, else <paramref name="returnBy"/>; and a box
    /// whose return window has closed without a return crosses to <see cref="Lifecycle.ByDate"/>, the move no
    /// person makes.
    /// </summary>
    public Container AsOf(DateOnly today, DateOnly? returnBy)
    {
        var due = ReturnBy ?? returnBy;
        var dated = this with { ReturnBy = due };
        return due is { } by && by < today && Lifecycle.Graph[Status].Contains(Lifecycle.ByDate)
            ? dated with { Status = Lifecycle.ByDate }
            : dated;
    }
}

/// <summary>
/// Thrown by the container store when a container is added under a number already recorded; the service turns
/// it into <see cref="ContainerService.NumTaken"/>.
/// </summary>
public sealed class ContainerNumTakenException : InvalidOperationException
{
    /// <summary>This text matches NumTaken, so the two read the same wherever either is shown.</summary>
    public ContainerNumTakenException() : base(ContainerService.NumTaken) { }
}
