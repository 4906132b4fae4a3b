/*
 * Value record for one account identity, built from a token result or a cache entry.
 */
namespace Ixrito.Identity;

/// <summary>
/// Accounts rebuilt from the token cache alone leave Oid and TenantId null.
/// </summary>
public sealed record SignedInAccount(
    string DisplayName,
    string Upn,
    string TenantName,
    string TenantDomain,
    string? Oid = null,
    string? TenantId = null);
