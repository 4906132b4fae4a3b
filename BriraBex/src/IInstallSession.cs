using Ixrito.Identity;

namespace BriraBex;

/// <summary>
/// The one session an install has: a person signing in with Microsoft Entra.
/// </summary>
public interface IInstallSession
{
    bool IsSignedIn { get; }
    string? AccountName { get; }
    /// <summary>
    /// Text explaining the last failure, shown to the person.
    /// </summary>
    string? LastError { get; }
    /// <summary>The Entra sign-in itself.</summary>
    MsalSignInSession Msal { get; }
    /// <summary>
    /// Expected before the other members are used.
    /// </summary>
    Task InitializeAsync();
    /// <summary>Signs the person in; <see cref="LastError"/> explains a failure.</summary>
    Task SignInAsync();
    /// <summary>The access token the person's requests ride behind, got without asking them again — or
    /// <c>null</c> when there's no one to act as.</summary>
    Task<string?> SilentTokenAsync(CancellationToken ct);
    /// <summary>
    /// Ends the session so a different account can sign in.
    /// </summary>
    Task SignOutAsync();
}
