namespace Ixrito.Drayage.Application;

/// <summary>
/// A drayage driver, either a salaried employee or a subcontracted owner-operator.
/// </summary>
public sealed class DrayageDriver
{
	/// <summary>The organization that owns this driver.</summary>
	public string OrganizationId { get; init; } = default!;

	/// <summary>The driver's first name.</summary>
	public string First { get; init; } = default!;

	/// <summary>The driver's last name.</summary>
	public string Last { get; init; } = default!;

	/// <summary>The CDL number.</summary>
	public string Cdl { get; init; } = default!;

	/// <summary>The TWIC number.</summary>
	public string Twic { get; init; } = default!;

	/// <summary>The driver's endorsements.</summary>
	public string Endorsements { get; init; } = default!;

	/// <summary>The locode of the yard the driver is domiciled at.</summary>
	public string DomicileLocode { get; init; } = default!;

	/// <summary>How many trips the driver can run in a day.</summary>
	public int? TripsPerDay { get; init; }

	/// <summary>Whether the driver is subcontracted (an owner-operator) rather than a salaried employee.</summary>
	public bool Subcontracted { get; init; }

	/// <summary>The driver's settlement arrangement.</summary>
	public string Settlement { get; init; } = default!;

	/// <summary>The insurer on record.</summary>
	public string Insurer { get; init; } = default!;

	/// <summary>The policy expiry date.</summary>
	public DateOnly? InsuranceExpiry { get; init; }

	/// <summary>The driver's contact id.</summary>
	public string ContactId { get; init; } = default!;

	/// <summary>When the record last changed.</summary>
	public DateTimeOffset? ChangedAt { get; init; }

	/// <summary>The trading name the driver operates under.</summary>
	public string TradingName { get; init; } = default!;

	/// <summary>The date the driver is off duty on.</summary>
	public DateOnly? OffDutyOn { get; init; }
}
