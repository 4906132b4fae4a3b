namespace Ixrito.Administration.Application;

/// <summary>
/// The signed-in administrator as this part sees it.
/// </summary>
public sealed record SignedInAccount(string UserName, string TenantId, AdminOrganisation? Organisation = null);

/// <summary>
/// The organisation an administrator has switched the admin into.
/// </summary>
public sealed record AdminOrganisation(string Id, string Name, string Reason);

/// <summary>
/// What the administrator is connected to right now, for the part of the window that says whether
/// stopping someone signing in would have any reach.
/// </summary>
public sealed record SessionState(
    SessionMode Mode,
    PlatformReach Reach,
    AdministrationEdition? Edition,
    string Address,
    string? Account,
    DateTimeOffset AttemptedAt,
    string? Detail,
    AdminOrganisation? Organisation = null);
