namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.GraphPermissionStatus</c>
    /// (<c>specs/001-platform-crud-api-aca/contracts/openapi.yaml#/components/schemas/GraphPermissionStatus</c>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="ConsentUrl"/> carries the already-escaped, shareable admin-consent URL the service
    /// composed (operator story 3) selected by cloud, with its client and our TenantId. Exposed as plain text
    /// for the console to render — no markup requirement.
    /// </para>
    /// <para>
    /// <paramref name="Organisation"/> carries the per-permission breakdown for
    /// <c>Organization.Read.All</c>; <c>null</c> until that capability wired in operator story 4.
    /// </para>
    /// </remarks>
    public sealed record GraphStatusView(
        bool Enabled,
        bool Granted,
        string Detail,
        string ConsentUrl,
        GraphPermissionView? Organisation = null);
}
