namespace Ixrito.Drayage.Application;

/// <summary>
/// A driver's duty card: the driver, the trips on their sheet, and how many of them are open.
/// </summary>
public sealed record DutyRow(
    DriverRow Driver,
    IReadOnlyList<Trip> Today,
    int OpenToday)
{
    public string        Id         => Driver.Driver.OrganizationId;
    /// <summary>
    /// A driver with no TripsPerDay limit is never at capacity. With a cap of 3, three open trips
    /// read as at capacity, and so does any count already past the cap.
    /// </summary>
    public bool          AtCapacity => Driver.Driver.TripsPerDay is { } cap && OpenToday >= cap;
    /// <summary>
    /// Whether the driver carries a reefer endorsement.
    /// </summary>
    public bool          Reefer     => DispatchService.HasReefer(Driver.Driver.Endorsements);
}

/// <summary>
/// What completing a trip reports back: the trip, the containers it moved, the refusal when the
/// work could not run, and the yard positions the delivered containers were gated into.
/// </summary>
public sealed record TripCompleted(
    Trip                       Trip,
    IReadOnlyList<Container>   Moved,
    string?                    Refusal,
    IReadOnlyList<YardPosition>? GatedIn = null);

/// <summary>
/// What taking a trip reports. <c>PriorDriver</c> names the driver the trip was assigned to before.
/// </summary>
public sealed record TripTaken(
    Trip    Trip,
    string? Refusal,
    string? PriorDriver = null);
