using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Ixrito.Identity;

/// <summary>
/// The real, MSAL-backed sign-in session. It has one active account at a time. The token cache is
/// persistent, so the other cached accounts are remembered for switching and can be reused
/// silently across launches. Interactive sign-in goes through the system browser.
/// </summary>
public sealed class MsalSignInSession : IAccessTokenSource
{
    private readonly SignInOptions _options;
    private readonly IPublicClientApplication _pca;
    /// <summary>
    /// Each sign-in attempt replaces this source, so CancelSignIn only ever cancels the latest
    /// attempt; an earlier source is not cancelled when replaced.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MsalSignInSession(SignInOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The second argument to WithAuthority asks MSAL to validate the authority.
        _pca = PublicClientApplicationBuilder.Create(options.ClientId)
                                             .WithAuthority(options.Authority, true)
                                             .WithRedirectUri(options.RedirectUri)
                                             .WithClientName(options.ClientName)
                                             .Build();
    }

    public SignInOptions Options => _options;

    public SignInState State { get; private set; } = SignInState.SignedOut;

    public SignedInAccount? Active { get; private set; }

    /// <summary>The failure message of the last sign-in attempt, or null. Cleared when one starts.</summary>
    public string? LastSignInError { get; private set; }

    /// <summary>When the most recently acquired token expires, or null if none has been acquired.</summary>
    public DateTimeOffset? TokenValidUntil { get; private set; }

    /// <summary>Raised whenever the state, the active account or the remembered accounts change.</summary>
    public event Action? Changed;

    /// <summary>
    /// Volatile so that a thread reading Remembered sees the newest list as soon as it is assigned.
    /// </summary>
    private volatile IReadOnlyList<SignedInAccount> _remembered = Array.Empty<SignedInAccount>();

    /// <summary>
    /// Every account the token cache holds, signed in or not. Rebuilt by <see cref="InitializeAsync"/>
    /// and <see cref="ForgetAsync"/>, which then raise <see cref="Changed"/>, and extended by each
    /// sign-in and switch. The list is replaced as a whole, never changed in place, so it can be read
    /// from any thread.
    /// </summary>
    public IReadOnlyList<SignedInAccount> Remembered => _remembered;

    /// <summary>
    /// Restores accounts from the token cache at start-up and, if one is cached, signs it in
    /// silently. A cached account whose refresh token has expired fails the silent call; the
    /// client then stays signed out until an interactive sign-in.
    /// </summary>
    /// <remarks>
    /// Also registers the persistent cache helper, which has to happen before the first token
    /// acquisition of the process and is awaited here so sign-in cannot race it.
    /// </remarks>
    public async Task InitializeAsync()
    {
        // The cache has to be registered before GetAccountsAsync; otherwise the accounts from
        // earlier launches are not read and the list comes back empty.
        var cacheHelper = await BuildCacheHelperAsync(_options).ConfigureAwait(false);
        cacheHelper.RegisterCache(_pca.UserTokenCache);

        var cached = (await _pca.GetAccountsAsync().ConfigureAwait(false)).ToList();
        RebuildRemembered(cached);

        // With several cached accounts, whichever one MSAL lists first is restored.
        var candidate = cached.FirstOrDefault();
        if (candidate is null)
        {
            return;
        }

        try
        {
            // Only MsalUiRequiredException is caught, so any other MsalException propagates to the
            // caller of InitializeAsync.
            var result = await _pca.AcquireTokenSilent(_options.Scopes, candidate).ExecuteAsync().ConfigureAwait(false);
            Apply(result);
        }
        catch (MsalUiRequiredException)
        {
            // The cached refresh token is gone; the client stays signed out.
        }
    }

    /// <summary>
    /// The persistent cache helper. The cache directory is created first; the cache is kept in the
    /// keychain on macOS, in an unprotected file on Linux, and with the platform default elsewhere.
    /// </summary>
    private static async Task<MsalCacheHelper> BuildCacheHelperAsync(SignInOptions options)
    {
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(options.CacheDirectory);
        var storage = new StorageCreationPropertiesBuilder(options.CacheFileName, options.CacheDirectory);
        if (OperatingSystem.IsMacOS())
        {
            // The keychain service name comes from the options, and the keychain account name is
            // the fixed "MSALCache".
            storage.WithMacKeyChain(options.KeychainService, "MSALCache");
        }
        else if (OperatingSystem.IsLinux())
        {
            storage.WithLinuxUnprotectedFile();
        }

        return await MsalCacheHelper.CreateAsync(storage.Build()).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the system browser for an interactive sign-in and completes when it returns. Does
    /// nothing if already signed in. Cancelled by <see cref="CancelSignIn"/>.
    /// </summary>
    public async Task SignInAsync()
    {
        // Only SignInAsync has this guard, so a second call never opens a browser for the account
        // already signed in.
        if (State == SignInState.SignedIn)
        {
            return;
        }

        // The state is set and Changed is raised before the browser opens, so listeners can show
        // progress while the call awaits.
        LastSignInError = null;
        State = SignInState.SigningIn;
        Changed?.Invoke();
        // The token is created before the await so that CancelSignIn reaches this attempt.
        var ct = NewSignInToken();

        try
        {
            var result = await _pca.AcquireTokenInteractive(_options.Scopes)
                                   .WithUseEmbeddedWebView(false)
                                   .WithPrompt(Prompt.SelectAccount)
                                   .ExecuteAsync(ct)
                                   .ConfigureAwait(false);
            Apply(result);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is not treated as an error, so LastSignInError stays null.
            Fail(null);
        }
        catch (MsalException ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>Abandons a sign-in in progress.</summary>
    public void CancelSignIn() => _cts?.Cancel();

    /// <summary>
    /// Adds another work-or-school account alongside the signed-in one. The system browser opens
    /// with the account picker, and the new account becomes the active one.
    /// </summary>
    /// <remarks>
    /// Cancelling or failing restores the account that was active before.
    /// </remarks>
    public async Task AddAccountAsync()
    {
        // The prior account is captured before the state is overwritten, so Restore can put it
        // back.
        var prior = Active;
        LastSignInError = null;
        State = SignInState.SigningIn;
        Changed?.Invoke();
        var ct = NewSignInToken();

        try
        {
            var result = await _pca.AcquireTokenInteractive(_options.Scopes)
                                   .WithUseEmbeddedWebView(false)
                                   .WithPrompt(Prompt.SelectAccount)
                                   .ExecuteAsync(ct)
                                   .ConfigureAwait(false);
            Apply(result);
        }
        catch (OperationCanceledException)
        {
            Restore(prior, null);
        }
        catch (MsalException ex)
        {
            Restore(prior, ex.Message);
        }
    }

    /// <summary>
    /// Makes <paramref name="upn"/> the active account: silently when its refresh token is still good,
    /// otherwise interactively with that account as the hint. An account the cache does not hold
    /// falls back to an ordinary <see cref="SignInAsync"/>.
    /// </summary>
    public async Task SwitchToAsync(string upn)
    {
        var match = await FindCachedAsync(upn).ConfigureAwait(false);
        if (match is null)
        {
            await SignInAsync().ConfigureAwait(false);
            return;
        }

        AuthenticationResult result;
        try
        {
            // If the silent call succeeds, the method returns and the interactive step never runs.
            result = await _pca.AcquireTokenSilent(_options.Scopes, match).ExecuteAsync().ConfigureAwait(false);
            Apply(result);
            return;
        }
        catch (MsalUiRequiredException)
        {
            // The refresh token is spent: sign in interactively for that account.
        }

        // This is reached only after MsalUiRequiredException; the state changes only now, so a
        // successful silent switch never passes through SigningIn.
        LastSignInError = null;
        State = SignInState.SigningIn;
        Changed?.Invoke();
        var ct = NewSignInToken();

        try
        {
            // WithAccount passes the cached account as a hint so the browser preselects it.
            result = await _pca.AcquireTokenInteractive(_options.Scopes)
                               .WithAccount(match)
                               .ExecuteAsync(ct)
                               .ConfigureAwait(false);
            Apply(result);
        }
        catch (OperationCanceledException)
        {
            Fail(null);
        }
        catch (MsalException ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Signs the client out locally. The account stays in the token cache, so switching back to it
    /// can be silent — "sign out" here is "make Ixrito stop using this account", not a remote revoke.
    /// </summary>
    public void SignOut()
    {
        // Neither the token cache nor Remembered is touched, which keeps the account available for
        // a silent switch back.
        Active = null;
        State = SignInState.SignedOut;
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes <paramref name="upn"/> from this client's token cache and rebuilds
    /// <see cref="Remembered"/>. If it was the active account, the client is signed out.
    /// The removal is local to this client's cache.
    /// </summary>
    public async Task ForgetAsync(string upn)
    {
        var account = await FindCachedAsync(upn).ConfigureAwait(false);
        if (account is not null)
        {
            // An unknown UPN skips the removal, but Remembered is still rebuilt and Changed is
            // still raised.
            await _pca.RemoveAsync(account).ConfigureAwait(false);
        }

        var remaining = await _pca.GetAccountsAsync().ConfigureAwait(false);
        RebuildRemembered(remaining.ToList());
        // The comparison is case-insensitive, like the one in FindCachedAsync.
        if (Active is { } active && active.Upn.Equals(upn, StringComparison.OrdinalIgnoreCase))
        {
            Active = null;
            State = SignInState.SignedOut;
        }

        Changed?.Invoke();
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var token = await AcquireTokenAsync(_options.Scopes, cancellationToken).ConfigureAwait(false);
        // Null when no account is signed in or when acquisition fails or is cancelled.
        return token?.Token;
    }

    /// <summary>
    /// Whether the signed-in account already holds a token for <paramref name="scopes"/>, as a
    /// silent read of the MSAL cache: <c>null</c> means an interactive acquisition would be
    /// needed. Never opens a browser.
    /// </summary>
    public async Task<UserToken?> TryCachedTokenAsync(IEnumerable<string> scopes, CancellationToken ct = default)
    {
        var active = Active;
        if (active is null)
        {
            return null;
        }

        var account = await FindCachedAsync(active.Upn).ConfigureAwait(false);
        if (account is null)
        {
            return null;
        }

        try
        {
            // Any MsalException, including one that asks for UI, becomes null, so this path never
            // opens a browser.
            var result = await _pca.AcquireTokenSilent(scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
            return Token(result);
        }
        catch (MsalException)
        {
            return null;
        }
    }

    /// <summary>
    /// The active account's token for <paramref name="scopes"/>, with its expiry: silent first,
    /// then interactive in the system browser, then <c>null</c> if still impossible or cancelled.
    /// When the cache does not hold the active account, the interactive acquisition is used
    /// straight away. Returns <c>null</c> when no account is signed in.
    /// </summary>
    public async Task<UserToken?> AcquireTokenAsync(IEnumerable<string> scopes, CancellationToken ct = default)
    {
        var active = Active;
        if (active is null)
        {
            return null;
        }

        var account = await FindCachedAsync(active.Upn).ConfigureAwait(false);
        try
        {
            // With no cached account there is nothing to pass to the silent call, so the
            // interactive call runs straight away.
            AuthenticationResult result =
                account is null
                    ? await _pca.AcquireTokenInteractive(scopes).WithUseEmbeddedWebView(false).ExecuteAsync(ct).ConfigureAwait(false)
                    : await _pca.AcquireTokenSilent(scopes, account).ExecuteAsync(ct).ConfigureAwait(false);
            return Token(result);
        }
        catch (MsalUiRequiredException)
        {
            // The cached refresh token is spent: ask again in the system browser for the same account.
            try
            {
                // The account that failed the silent call is passed as the hint for the browser
                // prompt.
                var result = await _pca.AcquireTokenInteractive(scopes).WithAccount(account!).WithUseEmbeddedWebView(false).ExecuteAsync(ct).ConfigureAwait(false);
                return Token(result);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (MsalException)
            {
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (MsalException)
        {
            return null;
        }
    }

    private CancellationToken NewSignInToken()
    {
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    private async Task<IAccount?> FindCachedAsync(string upn)
    {
        var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
        // This returns the first case-insensitive match, or null if the cache holds no such user
        // name.
        return accounts.FirstOrDefault(a => a.Username.Equals(upn, StringComparison.OrdinalIgnoreCase));
    }

    private UserToken Token(AuthenticationResult r)
    {
        // Every token acquisition updates TokenValidUntil, but only Apply changes Active and
        // State.
        TokenValidUntil = r.ExpiresOn;
        return new UserToken(r.AccessToken, r.ExpiresOn);
    }

    private void Apply(AuthenticationResult result)
    {
        TokenValidUntil = result.ExpiresOn;
        var account = ToAccount(result);
        Active = account;
        // The account is appended only if its UPN is new (compared case-insensitively), and a new
        // list is assigned so readers never see a partly built one.
        if (!_remembered.Any(a => a.Upn.Equals(account.Upn, StringComparison.OrdinalIgnoreCase)))
        {
            _remembered = [.. _remembered, account];
        }

        LastSignInError = null;
        State = SignInState.SignedIn;
        Changed?.Invoke();
    }

    private void Fail(string? error)
    {
        LastSignInError = error;
        State = SignInState.SignedOut;
        Changed?.Invoke();
    }

    private void Restore(SignedInAccount? prior, string? error)
    {
        Active = prior;
        // The state follows whether there was a prior account: a first Add that is cancelled
        // leaves the client signed out.
        State = prior is null ? SignInState.SignedOut : SignInState.SignedIn;
        LastSignInError = error;
        Changed?.Invoke();
    }

    private void RebuildRemembered(IEnumerable<IAccount> accounts)
    {
        // A null Username is mapped to an empty string, so entries always have non-null names.
        _remembered = accounts.Select(a => new SignedInAccount(
                a.Username ?? "",
                a.Username ?? "",
                Domain(a.Username ?? ""),
                a.HomeAccountId?.TenantId ?? Domain(a.Username ?? ""),
                null,
                null))
            .ToList();
        Changed?.Invoke();
    }

    /// <summary>
    /// The signed-in identity from a token result: the account's user name (or the
    /// <c>preferred_username</c> claim), the <c>name</c> claim for display, the tenant from the
    /// result or the user name's domain, and the object id from the <c>oid</c> claim or the account.
    /// </summary>
    private static SignedInAccount ToAccount(AuthenticationResult r)
    {
        // The account's user name is preferred, then the preferred_username claim, then an empty
        // string.
        var upn = r.Account?.Username ?? Claim(r, "preferred_username") ?? "";
        var displayName = Claim(r, "name") ?? upn;
        var domain = Domain(upn);
        var tenant = r.TenantId ?? Domain(upn);
        var oid = Claim(r, "oid") ?? r.Account?.HomeAccountId?.ObjectId;
        return new SignedInAccount(displayName, upn, domain, tenant, oid, r.TenantId ?? Claim(r, "tid"));
    }

    private static string Domain(string upn) =>
        upn.Contains('@') ? upn[(upn.IndexOf('@') + 1)..] : upn;

    private static string? Claim(AuthenticationResult r, string type) =>
        r.ClaimsPrincipal?.FindFirst(type)?.Value;
}
