using Ixrito.Identity;

namespace BriraBex.Application;

/// <summary>An install's session over the MSAL sign-in: the person's work account at the install's tenant.</summary>
public sealed class MsalInstallSession(MsalSignInSession msal) : IInstallSession
{
    public MsalSignInSession Msal { get; } = msal ?? throw new ArgumentNullException(nameof(msal));

    public bool IsSignedIn => Msal.State == SignInState.SignedIn;

    public string? AccountName => Msal.Active is { } account
        ? (string.IsNullOrWhiteSpace(account.DisplayName) ? account.Upn : account.DisplayName)
        : null;

    public string? LastError => Msal.LastSignInError;

    public Task InitializeAsync() => Msal.InitializeAsync();

    public Task SignInAsync() => Msal.SignInAsync();

    public async Task<string?> SilentTokenAsync(CancellationToken ct) =>
        (await Msal.TryCachedTokenAsync(Msal.Options.Scopes, ct).ConfigureAwait(false))?.Token;

    /// <summary>Forgets the signed-in account from this profile's token cache, so the next start does not
    /// sign it back in silently and the browser asks which account to use.</summary>
    public async Task SignOutAsync()
    {
        if (Msal.Active is { } account)
            await Msal.ForgetAsync(account.Upn).ConfigureAwait(false);
        else
            Msal.SignOut();
    }
}
