namespace Ixrito.Administration.Application;

/// <summary>Live posture.</summary>
/// <param name="Enforcement">Whether Entra JWTs are enforced.</param>
/// <param name="BootstrapAdminOid">The bootstrap admin OID, or empty.</param>
/// <param name="ConfigVersion">The config-store version.</param>
public sealed record SecurityState(
    bool Enforcement,
    string BootstrapAdminOid,
    long ConfigVersion);

/// <summary>Entra admin-consent status, read from the identity layer.</summary>
/// <param name="Enabled">Whether Graph grants are configured at all.</param>
/// <param name="Granted">Whether consent has been granted.</param>
/// <param name="Detail">Operator-safe status detail.</param>
/// <param name="ConsentUrl">The URL to grant consent, or empty.</param>
public sealed record GraphConsent(
    bool Enabled,
    bool Granted,
    string Detail,
    string ConsentUrl);
