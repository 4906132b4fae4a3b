/*
 * Immutable value records for administration data: teams in business units, roles assigned to
 * teams per environment, and users; equality compares all fields.
 */
using System.Collections.Generic;

namespace Ixrito.Administration.Application;

public sealed record AdminTeam(string Id, string Name, string BusinessUnitId, string EntraGroupId);

public sealed record AdminBusinessUnit(string Id, string Name, string ParentId, IReadOnlyList<string> Path);

public sealed record AdminRole(string Kind, string Name, string AppId, string RoleId);

/// <summary>
/// Refers to its team by Id but embeds the whole role record.
/// </summary>
public sealed record AdminAssignment(string Id, string TeamId, string EnvironmentId, AdminRole Role);

public sealed record AdminUser(string Id, string DisplayName, string UserPrincipalName);
