namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.PermissionAssignment</c>
    /// (<c>specs/001-platform-crud-api-aca/contracts/openapi.yaml#/components/schemas/PermissionAssignment</c>).
    /// </summary>
    /// <param name="Id">Echoed on update; carried by the client only so it can address an
    /// assignment in its delete calls, which scope by id rather than host path.</param>
    public sealed record AssignmentView(string Id, string TeamId, string EnvironmentId, RoleRefView Role);
}
