using System.Globalization;

namespace Ixrito.Drayage.Application;

// A trip origin/destination: what kind of place it is and its number.
public sealed record TripEnd(TripEndKind Kind, string Id);

// One trip of an order.
public sealed record Trip(
    string Ref,
    string OrderRef,
    int Seq,                // position within the order (1..n)
    TripType Type,
    TripEnd From,
    TripEnd To,
    DateOnly? Date = null,
    TimeOnly? Start = null, // the time window start/end
    TimeOnly? End = null,
    string? DriverId = null,
    TripStatus Status = TripStatus.Pending)
{
    // Pending and nobody at the wheel yet.
    public bool NeedsDriver => Status == TripStatus.Pending
                               && string.IsNullOrWhiteSpace(DriverId);

    /// <summary>
    /// Needs both ends of the window, otherwise "—" is shown. Invariant culture with a 24-hour
    /// pattern keeps the text the same under any thread culture, e.g. 07:30 and 14:05 give
    /// "07:30–14:05".
    /// </summary>
    public string Window => Start is { } s && End is { } e
        ? $"{s.ToString("HH:mm", CultureInfo.InvariantCulture)}–{e.ToString("HH:mm", CultureInfo.InvariantCulture)}"
        : "—";
}

public static class Trips
{
    /// <summary>
    /// Any value without its own label falls back to the enum member's name.
    /// </summary>
    public static string Label(TripType type) => type switch
    {
        TripType.PullFromTerminal   => "Pull from terminal",
        TripType.DeliverToConsignee => "Deliver to consignee",
        TripType.EmptyReturn        => "Empty return",
        TripType.RailDrayage        => "Rail drayage",
        _                           => type.ToString()
    };

    // The trip to start an order with: the lowest-sequence trip that is
    // still pending.
    public static Trip? Current(IEnumerable<Trip> orderTrips) =>
        orderTrips.Where(t => t.Status == TripStatus.Pending)
                  .OrderBy(t => t.Seq)
                  .FirstOrDefault();
}

// Denormalized row for the Trips grid - endpoints and driver as display text.
public sealed record TripRow(
    Trip Trip,
    string From,
    string To,
    string? Driver = null)
{
    /// <summary>
    /// An empty endpoint text still yields the arrow, e.g. "" and "X" give " → X".
    /// </summary>
    public string Route => From + " → " + To;
}

// Input for posting a trip; any field may still be unset.
public sealed record TripDraft(
    TripType? Type,
    TripEnd? From,
    TripEnd? To,
    DateOnly? Date,
    TimeOnly? Start = null,
    TimeOnly? End = null,
    string? DriverId = null);
