namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.GraphPermissionEntry</c> (<c>.../GraphPermissionEntry</c>; <c>Permission</c>,
    /// <c>Granted</c>, <c>Detail</c>).
    /// </summary>
    public sealed record GraphPermissionView(string Permission, bool Granted, string Detail);
}
