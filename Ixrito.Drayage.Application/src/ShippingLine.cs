namespace Ixrito.Drayage.Application;

/// <summary>
/// The ocean carrier/steamship line that issued the booking on which a drayage move rides.
/// It holds the line's identity: its organization, its SCAC and a default desk contact.
/// It can also carry an optional per-diem policy as a <see cref="PerDiemSchedule"/>.
/// </summary>
/// <param name="OrganizationId">
/// The shipping line's organization id, the <c>ParentOrganizationId</c> a move's row carries.
/// </param>
/// <param name="Scac">
/// The shipping line's Standard Carrier Alpha Code.
/// </param>
/// <param name="DeskContactId">
/// The line's designated desk contact. Empty means "no desk contact wired".
/// </param>
/// <param name="PerDiem">
/// The per-diem policy, or <c>null</c> when no policy applies.
/// </param>
public sealed record ShippingLine(
    string OrganizationId,
    string Scac,
    string DeskContactId = "",
    PerDiemSchedule? PerDiem = null);
