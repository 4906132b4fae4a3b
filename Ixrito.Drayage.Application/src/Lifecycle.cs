namespace Ixrito.Drayage.Application;

/// <summary>
/// The container lifecycle as data.
///
/// One table states every legal lifecycle edge. A hold returns to where a container was, so
/// its way out is not in the table: <see cref="Next"/> grafts it on.
/// </summary>
public static partial class Lifecycle
{
    /// <summary>The status an appointment moves a container to when confirmed or booked.</summary>
    public const ContainerStatus ByConfirmedAppointment = ContainerStatus.ApptSet;

    /// <summary>
    /// The status a container may cross to when its return window closes without a return —
    /// a move the user never makes.
    /// </summary>
    public const ContainerStatus ByDate = ContainerStatus.PastReturnBy;

    /// <summary>Every status a user may move a container to through <c>MoveContainerAsync</c>.</summary>
    public static IReadOnlyList<ContainerStatus> ByPerson { get; } =
    [
        ContainerStatus.Held,
        ContainerStatus.Available,
    ];

    /// <summary>
    /// Statuses a person cannot reach: only events, or the date, move a container there.
    /// </summary>
    public static IReadOnlyList<ContainerStatus> UnreachableUntilEvents { get; } =
    [
        ContainerStatus.ApptSet,
        ContainerStatus.OutGated,
        ContainerStatus.AtCustomer,
        ContainerStatus.EmptyReady,
        ContainerStatus.PastReturnBy,
        ContainerStatus.Returned,
    ];

    /// <summary>
    /// The status one <see cref="TripType"/> moves a container to when it arrives. An empty
    /// return to a yard leaves the container empty and ready; anywhere else it is returned.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The trip type has no arrival status.</exception>
    public static ContainerStatus ByTrip(TripType type, TripEndKind to = TripEndKind.Terminal) => type switch
    {
        TripType.PullFromTerminal => ContainerStatus.OutGated,
        TripType.DeliverToConsignee => ContainerStatus.AtCustomer,
        TripType.EmptyReturn => to == TripEndKind.Yard ? ContainerStatus.EmptyReady : ContainerStatus.Returned,
        TripType.RailDrayage => ContainerStatus.AtCustomer,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// The statuses events reach: a trip's arrival for each endpoint kind, plus
    /// <see cref="ContainerStatus.ApptSet"/>, which the appointment event carries
    /// (<see cref="ByConfirmedAppointment"/>).
    /// </summary>
    public static IReadOnlyList<ContainerStatus> ByEvents { get; } =
        [.. Enum.GetValues<TripType>()
            .SelectMany(t => Enum.GetValues<TripEndKind>().Select(k => ByTrip(t, k)))
            .Append(ContainerStatus.ApptSet)
            .Distinct()
            .Order()];

    /// <summary>
    /// Statuses no event, person or date reaches today: those no event reaches, less the one
    /// the date does.
    /// </summary>
    public static IReadOnlyList<ContainerStatus> UnreachableToday { get; } =
    [
        .. UnreachableUntilEvents
            .Except(ByEvents)
            .Except([ContainerStatus.PastReturnBy]),
    ];

    /// <summary>
    /// Refuses a move an event cannot make: the requested status must be reachable through the
    /// graph from the stored one, never by way of a hold.
    /// </summary>
    /// <param name="noun">The subject, as the caller names it — “Container”, “Trailer”.</param>
    /// <param name="from">The stored status.</param>
    /// <param name="to">The requested status.</param>
    /// <returns>The refusal, or null when the move is permitted.</returns>
    public static string? EventRefusal(string noun, ContainerStatus from, ContainerStatus to)
    {
        // Staying put is allowed except on Held, which has no edges; Held to Held falls through to
        // the walk, finds nothing and is refused.
        if (from == to && from != ContainerStatus.Held) return null;

        // Reachable, not adjacent: an event may carry a container past the steps in between.
        // Held is never a step of the walk.
        var seen = new HashSet<ContainerStatus> { from };
        // Breadth-first walk from the stored status; seen.Add inside the filter keeps each status
        // enqueued once, so the loop ends on the finite graph.
        var queue = new Queue<ContainerStatus>([from]);
        while (queue.TryDequeue(out var current))
        {
            // Skipping Held means an event can never place or pass through a hold; only a person
            // does that.
            foreach (var step in Graph[current].Where(n => n != ContainerStatus.Held && seen.Add(n)))
            {
                // Returns on the first hit, so from Available an event may go straight to
                // AtCustomer across ApptSet and OutGated.
                if (step == to) return null;
                queue.Enqueue(step);
            }
        }

        // Reached when to is unreachable, including any status earlier in the lifecycle, since the
        // graph only runs forward.
        return $"{noun} cannot move from {Order.Label(from)} to {Order.Label(to)}.";
    }

    /// <summary>
    /// The statuses a container may move to next: everything the graph permits from where it
    /// stands. A held container goes back to where the hold found it, or to
    /// <see cref="ContainerStatus.Available"/> when that is not known.
    /// </summary>
    public static IReadOnlyList<ContainerStatus> Next(
        ContainerStatus from,
        ContainerStatus? prior) =>
        from is ContainerStatus.Held
            ? [prior is { } was && was != ContainerStatus.Held ? was : ContainerStatus.Available]
            : Graph[from];

    /// <summary>
    /// The statuses a person may move a container to from where it stands: the next steps that are
    /// <see cref="ByPerson"/>'s (place a hold, mark it available), and, for a held container, the
    /// release back to where the hold found it.
    /// </summary>
    public static IReadOnlyList<ContainerStatus> PersonMoves(
        ContainerStatus from,
        ContainerStatus? prior) =>
        from is ContainerStatus.Held
            ? Next(from, prior)
            : [.. Next(from, prior).Where(ByPerson.Contains)];

    /// <summary>
    /// Refuses a move a person may not make: the status must be next from where the container
    /// stands, and one a person sets rather than an event.
    /// </summary>
    /// <param name="noun">The subject, as the caller names it — “Container”, “Trailer”.</param>
    /// <param name="from">The stored status.</param>
    /// <param name="prior">Where a held subject was; moot when <paramref name="from"/> is not held.</param>
    /// <param name="to">The requested status.</param>
    /// <returns>The refusal, or null when the move is permitted.</returns>
    public static string? PersonRefusal(
        string noun,
        ContainerStatus from,
        ContainerStatus? prior,
        ContainerStatus to)
    {
        // Adjacency, not reachability: a person takes one step at a time, unlike an event.
        if (!Next(from, prior).Contains(to))
            return $"{noun} cannot move from {Order.Label(from)} to {Order.Label(to)}.";

        // A legal next step that belongs to events gets the events message rather than the generic
        // one, so the person learns who sets it.
        if (!PersonMoves(from, prior).Contains(to)) return SetByEvents(to);
        return null;
    }

    /// <summary>The refusal for a status only events set, said to the person who asked for it.</summary>
    public static string SetByEvents(ContainerStatus to) =>
        Order.Label(to) + " is set by trip and gate events, which Dispatch, Appointments and the Yard raise "
        + "(AB#3373). A person may place a hold, release it, or mark the container available.";

    /// <summary>Move a container to a status, applying the hold's prior bookkeeping.</summary>
    /// <param name="from">The stored status.</param>
    /// <param name="to">The requested status.</param>
    /// <returns>
    /// The stored status after the move and where a held container was before it,
    /// which only holding fills.
    /// </returns>
    public static (ContainerStatus Status, ContainerStatus? Prior) Apply(ContainerStatus from, ContainerStatus to) =>
        to is ContainerStatus.Held
            ? (to: to, prior: from)
            : (to: to, prior: null);

    /// <summary>
    /// The lifecycle graph: an edge means a container may move to that status from here.
    /// A held container's way out is <see cref="Next"/>'s.
    /// </summary>
    public static IReadOnlyDictionary<ContainerStatus, IReadOnlyList<ContainerStatus>> Graph { get; } =
        new Dictionary<ContainerStatus, IReadOnlyList<ContainerStatus>>
        {
            [ContainerStatus.OnVessel] = [ContainerStatus.Available, ContainerStatus.Held],
            [ContainerStatus.Available] = [ContainerStatus.ApptSet, ContainerStatus.Held],
            [ContainerStatus.ApptSet] = [ContainerStatus.OutGated, ContainerStatus.Held],
            [ContainerStatus.OutGated] = [ContainerStatus.AtCustomer, ContainerStatus.Held],
            [ContainerStatus.AtCustomer] = [ContainerStatus.EmptyReady, ContainerStatus.Held],
            [ContainerStatus.EmptyReady] = [ContainerStatus.Returned, ContainerStatus.PastReturnBy, ContainerStatus.Held],
            [ContainerStatus.PastReturnBy] = [ContainerStatus.Returned, ContainerStatus.Held],
            [ContainerStatus.Returned] = [],
            [ContainerStatus.Held] = [],
        };
}
