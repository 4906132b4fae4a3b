namespace Ixrito.Platform.Client;

/// <summary>Mirrors the server's <c>MeView</c>: the calling user's tenant /
/// user identity.</summary>
public sealed record MeView(string TenantId, string UserId, string UserName, OrganisationView? Organisation = null);

/// <summary>Mirrors the server's <c>OrganisationView</c> for the calling user's
/// resolved organisation.</summary>
public sealed record OrganisationView(string Id, string Name, string Reason);
