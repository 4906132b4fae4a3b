namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.RoleRef</c>
    /// (<c>specs/001-platform-crud-api-aca/contracts/openapi.yaml#/components/schemas/RoleRef</c>).
    /// </summary>
    public sealed record RoleRefView(string Kind, string Name, string AppId, string RoleId);
}
