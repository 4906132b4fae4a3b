namespace Ixrito.Drayage.Application;


/// <summary>
/// A container order: its ref, booking, customer and lane, its one container line or a twin's two, when it
/// last changed, and its parties.
/// </summary>
public sealed record Order(
	string Ref,
	string BookingRef,
	string CustomerOrganizationId,
	string? LaneCode = null,
	/// <summary>The order's container line: empty when it has none.</summary>
	string ContainerLineId = "",
	/// <summary>The order's second line, in a twin: empty otherwise.</summary>
	string SecondContainerLineId = "",
	DateTimeOffset? ChangedAt = null,
	IReadOnlyList<RecordParty>? Parties = null)
{
	/// <summary>The order's parties: empty when none are set.</summary>
	public IReadOnlyList<RecordParty> PartyList => this.Parties ?? [];

	/// <summary>True for a twin order: it has a second container line.</summary>
	public bool IsTwin => this.SecondContainerLineId.Length > 0;

	/// <summary>Every container this order carries: one, or a twin's two.</summary>
	public IReadOnlyList<string> LineIds => this.IsTwin
		? [this.ContainerLineId, this.SecondContainerLineId]
		: this.ContainerLineId.Length > 0 ? [this.ContainerLineId] : [];

	/// <summary>The status's display label: a status without one shows its name.</summary>
	public static string Label(ContainerStatus status) => status switch
	{
		ContainerStatus.OnVessel => "On vessel",
		ContainerStatus.ApptSet => "Appt set",
		ContainerStatus.OutGated => "Out-gated",
		ContainerStatus.AtCustomer => "At customer",
		ContainerStatus.EmptyReady => "Empty ready",
		ContainerStatus.PastReturnBy => "Past return-by",
		_ => status.ToString(),
	};
}

/// <summary>
/// "That number is another order's.", the save's answer when the new ref is already one of the rows.
/// </summary>
public sealed class OrderRefTakenException : InvalidOperationException
{
	/// <summary>
	/// Every instance carries this same fixed message. The ref that was taken is not kept on the
	/// exception.
	/// </summary>
	public OrderRefTakenException() : base("That number is another order's.") { }
}

/// <summary>
/// The result of saving an order: the stored order, and a refusal status code where the save was refused.
/// <see cref="Stored"/> is true when it carries an order.
/// </summary>
public sealed record OrderSaved(Order Order, string? Refusal = null)
{
	/// <summary>
	/// This reads only the order, never the refusal. Order's type is non-nullable, so this is false
	/// only when a null order is passed in anyway.
	/// </summary>
	public bool Stored => this.Order is not null;
}

/// <summary>
/// An order for the list and the order page: the order, its customer and lane, its charge, pending and trip
/// counts, its value and what is not yet invoiced, then the current trip, the trip rows, the container
/// status and the container numbers.
/// </summary>
public sealed record OrderRow(Order Order, OrganizationSummary Customer, Lane Lane, int ChargeCount, int PendingCount,
	int TripCount, decimal Value, decimal NotYetInvoiced,
	Trip? CurrentTrip = null, IReadOnlyList<TripRow>? TripRows = null,
	ContainerStatus? Status = null, IReadOnlyList<string>? ContainerNumbers = null)
{
	/// <summary>The order's trips, the order page's trip list: empty when none are set.</summary>
	public IReadOnlyList<TripRow> TripList => this.TripRows ?? [];

	/// <summary>The container numbers the order carries: empty when none are set.</summary>
	public IReadOnlyList<string> Numbers => this.ContainerNumbers ?? [];
}

/// <summary>
/// What one read offers an order: its lines (the containers it carries), keyed by line id, and its boxes,
/// keyed by normalised container number.
/// </summary>
public sealed record OrderReads(IReadOnlyDictionary<string, BookingContainer> Lines, IReadOnlyDictionary<string, Container> Boxes)
{
	/// <summary>The numbers an order carries, one per line: a line missing from the read gives an empty number.</summary>
	public IReadOnlyList<string> NumbersOf(Order order) => order.LineIds
		.Select(id => this.Lines.TryGetValue(id, out var line) ? line.Number : "")
		.ToList();

	/// <summary>The box an order carries, read off its first number: null where there is none.</summary>
	public Container? ContainerOf(Order order)
	{
		// Only the first number is used. For a twin with lines A and B, this gives A's box, so the
		// chassis and status never come from B. It is null when the order has no lines.
		var number = this.NumbersOf(order).FirstOrDefault();
		// The length pattern rejects both null (an order with no lines) and an empty number (a
		// line missing from the read), so neither is looked up. The number is normalised first
		// because the boxes are keyed by normalised number.
		return number is { Length: > 0 } && this.Boxes.TryGetValue(Container.Normalise(number), out var box) ? box : null;
	}

	/// <summary>The box's chassis, the order list's chassis cell: empty where no chassis is named.</summary>
	public string ChassisOf(Order order) => this.ContainerOf(order)?.Chassis ?? "";

	/// <summary>The box's status, the order list's one container read.</summary>
	public ContainerStatus? StatusOf(Order order) => this.ContainerOf(order)?.Status;

	/// <summary>True when an order carries the container (normalised compare): twin lines both count.</summary>
	public bool Carries(Order order, string number) => this.NumbersOf(order).Any(n => n.Length > 0 && Container.Normalise(n) == number);
}
