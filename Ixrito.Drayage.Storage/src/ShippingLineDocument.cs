using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Mongo storage for the ocean-carrier profile: the SCAC, the desk contact it speaks through,
/// and its per-diem terms.
///
/// The document id is the carrier's organization id, so a profile lines up with the
/// organization behind it.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class ShippingLineDocument
{
	[BsonId]
	public string Id { get; set; } = "";

	/// <summary>The Standard Carrier Alpha Code.</summary>
	[BsonElement("scac")]
	public string Scac { get; set; } = "";

	[BsonElement("deskContactId")]
	public string DeskContactId { get; set; } = "";

	/// <summary>Omitted when unset.</summary>
	[BsonElement("perDiem")]
	[BsonIgnoreIfNull]
	public PerDiemDocument? PerDiem { get; set; }

	/// <summary>
	/// A missing perDiem becomes a null per-diem on the profile, not zeroed terms.
	/// </summary>
	public ShippingLine ToDomain() => new(Id, Scac, DeskContactId, PerDiem?.ToDomain());

	public static ShippingLineDocument From(ShippingLine line) => new()
	{
		Id = line.OrganizationId,
		Scac = line.Scac,
		DeskContactId = line.DeskContactId,
		PerDiem = PerDiemDocument.From(line.PerDiem)
	};
}
