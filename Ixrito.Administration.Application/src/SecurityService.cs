/*
 * Joins the two ISecurityAdmin reads into one SecurityOverview. After switching enforcement, it
 * reads the overview again, so the caller gets both the switch's answer and the state that follows
 * it.
 */
namespace Ixrito.Administration.Application;

public sealed class SecurityService
{
    private readonly ISecurityAdmin _security;

    public SecurityService(ISecurityAdmin security)
    {
        _security = security;
    }

    public async Task<SecurityOverview> ReadAsync(CancellationToken ct = default)
    {
        // The state read finishes before the consent read starts.
        var state = await _security.ReadAsync(ct).ConfigureAwait(false);
        var consent = await _security.ReadGraphConsentAsync(ct).ConfigureAwait(false);
        return new SecurityOverview(state, consent);
    }

    public async Task<(PlatformAnswer<Done> Toggle, SecurityOverview Overview)> SetEnforcementAsync(bool on, CancellationToken ct = default)
    {
        var toggle = await _security.SetEnforcementAsync(on, ct).ConfigureAwait(false);
        // The overview is read even when the switch did not succeed, because the switch's answer
        // is not checked first.
        var overview = await ReadAsync(ct).ConfigureAwait(false);
        return (toggle, overview);
    }
}
