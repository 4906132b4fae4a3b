using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Administration.Application;

/// <summary>
/// The administrator's session for this process — which edition the
/// platform answers with, who is signed in, and whether the platform
/// could be reached at all.
/// </summary>
public sealed class AdministrationSession
{
    private readonly IPlatformStatus _status;
    private readonly ISecurityAdmin _security;
    private readonly TimeProvider _time;
    private readonly ISignIn _signIn;

    public AdministrationSession(
        IPlatformStatus status,
        ISecurityAdmin security,
        TimeProvider time,
        ISignIn signIn)
    {
        _status = status;
        _security = security;
        _time = time;
        _signIn = signIn;
    }

    public SessionState Current { get; private set; }

    /// <summary>Whether <see cref="SignInAsync"/> would do anything.</summary>
    public bool CanSignIn => _signIn.IsAvailable;

    /// <summary>
    /// Signs in, then does what <see cref="OpenAsync"/> does.
    /// </summary>
    public async Task<SessionState> SignInAsync(CancellationToken ct = default)
    {
        // Opening runs regardless of what signing in did, so the returned state reflects what the
        // platform now says rather than the sign-in call.
        await _signIn.SignInAsync(ct).ConfigureAwait(false);
        return await OpenAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the edition, then whoever is on the endpoint. An endpoint
    /// that does not answer with an edition stops here.
    /// </summary>
    public async Task<SessionState> OpenAsync(CancellationToken ct = default)
    {
        // Taken before any await, so the time stamped on the state is when the attempt began, not
        // when the slowest source answered.
        var attemptedAt = _time.GetLocalNow();
        var edition = await _status.ReadEditionAsync(ct).ConfigureAwait(false);
        // Without an edition the account and security sources are never asked, and the state
        // carries no edition, user or organisation.
        if (!edition.IsAnswered)
        {
            return Current = new SessionState(
                SessionMode.NoEdition,
                edition.Reach,
                null,
                _status.Address,
                null,
                attemptedAt,
                edition.Detail,
                null);
        }

        // Both are read even when the account already came back signed out, since the switch below
        // needs both reaches.
        var account = await _status.ReadAccountAsync(ct).ConfigureAwait(false);
        var security = await _security.ReadAsync(ct).ConfigureAwait(false);

        // Signed out wins over refused; the account is asked before the
        // security source, and the detail shown is the one that decided.
        var (reach, detail) = (account.Reach, security.Reach) switch
        {
            (PlatformReach.SignedOut, _) => (PlatformReach.SignedOut, account.Detail),
            (_, PlatformReach.SignedOut) => (PlatformReach.SignedOut, security.Detail),
            (PlatformReach.Refused, _) => (PlatformReach.Refused, account.Detail),
            (_, PlatformReach.Refused) => (PlatformReach.Refused, security.Detail),
            _ => (PlatformReach.Answered, (string?)null),
        };
        // The user name and organisation are still taken from the account when security refused,
        // so a refused session can show who is signed in.
        var read = account.Value;

        // Assigning Current and returning it in one step keeps what callers get and what later
        // readers see identical.
        return Current = new SessionState(
            reach == PlatformReach.Answered ? SessionMode.SignedIn : SessionMode.WithoutAccount,
            reach,
            edition.Value,
            _status.Address,
            read?.UserName,
            attemptedAt,
            detail,
            read?.Organisation);
    }
}
