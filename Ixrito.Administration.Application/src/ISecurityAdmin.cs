/*
 * Reads the security state and graph consent and switches enforcement; the switch returns Done,
 * not the new state.
 */
namespace Ixrito.Administration.Application;

public interface ISecurityAdmin
{
    Task<PlatformAnswer<SecurityState>> ReadAsync(CancellationToken ct = default);

    Task<PlatformAnswer<Done>> SetEnforcementAsync(bool on, CancellationToken ct = default);

    Task<PlatformAnswer<GraphConsent>> ReadGraphConsentAsync(CancellationToken ct = default);
}
