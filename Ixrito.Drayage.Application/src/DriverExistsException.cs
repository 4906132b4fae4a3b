namespace Ixrito.Drayage.Application;

/// <summary>
/// Posting a driver that is already registered.
/// </summary>
public sealed class DriverExistsException(string organizationId) :
    InvalidOperationException($"{organizationId} is already a driver.")
{
    /// <summary>
    /// Carries the duplicate driver's id, so handlers need not parse Message.
    /// </summary>
    public string OrganizationId { get; } = organizationId;
}
