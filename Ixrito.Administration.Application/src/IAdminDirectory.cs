/*
 * Declares the directory operations over teams, business units, role assignments and users. Each
 * call returns a PlatformAnswer around its payload, and the delete and unassign calls carry Done
 * as their payload.
 */
namespace Ixrito.Administration.Application;

public interface IAdminDirectory
{
    Task<PlatformAnswer<IReadOnlyList<AdminTeam>>> ListTeamsAsync(CancellationToken ct = default);
    Task<PlatformAnswer<AdminTeam>> CreateTeamAsync(string name, string entraGroupId, string businessUnitId, CancellationToken ct = default);
    Task<PlatformAnswer<Done>> DeleteTeamAsync(string teamId, CancellationToken ct = default);
    Task<PlatformAnswer<IReadOnlyList<AdminBusinessUnit>>> ListBusinessUnitsAsync(CancellationToken ct = default);
    /// <summary>
    /// parentId is nullable, so a business unit can be created without a parent.
    /// </summary>
    Task<PlatformAnswer<AdminBusinessUnit>> CreateBusinessUnitAsync(string name, string? parentId, CancellationToken ct = default);
    /// <summary>
    /// environmentId is nullable, so assignments can be listed without naming an environment.
    /// </summary>
    Task<PlatformAnswer<IReadOnlyList<AdminAssignment>>> ListAssignmentsAsync(string? environmentId, CancellationToken ct = default);
    Task<PlatformAnswer<AdminAssignment>> AssignAsync(string teamId, string environmentId, AdminRole role, CancellationToken ct = default);
    /// <summary>
    /// Takes the assignment's own id, not the team and environment pair that AssignAsync was given.
    /// </summary>
    Task<PlatformAnswer<Done>> UnassignAsync(string assignmentId, CancellationToken ct = default);
    Task<PlatformAnswer<IReadOnlyList<AdminUser>>> ListUsersAsync(CancellationToken ct = default);
}
