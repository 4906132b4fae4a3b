namespace Ixrito.Administration.Application;

/// <summary>An inter-service credential.</summary>
/// <param name="Id">Key identifier.</param>
/// <param name="EnvironmentId">Where the key is used; empty = all.</param>
/// <param name="Role">admin | platform.</param>
/// <param name="Revoked">Whether it is revoked.</param>
/// <param name="CreatedAt">When it was issued.</param>
public sealed record ServiceKey(
    string Id,
    string EnvironmentId,
    string Role,
    bool Revoked,
    DateTime CreatedAt);
