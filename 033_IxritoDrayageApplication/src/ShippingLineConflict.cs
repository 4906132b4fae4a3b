namespace Ixrito.Drayage.Application;

/// <summary>
/// Which uniqueness rule a steamship line's save collided with — the same
/// organization, or the same SCAC. The front end sees the validation fault
/// (409); this is how it tells the two apart without reading the server's
/// prose, which it only ever spells in English.
/// </summary>
public enum ShippingLineConflict { Organization, Scac }
