using Ixrito.Identity;

namespace BriraBex;

/// <summary>What gets a person in: signing them in, and the address they connect to before that.</summary>
public enum StartGate
{
    /// <summary>Open now.</summary>
    Skip,
    /// <summary>
    /// Open only once an address has been entered.
    /// </summary>
    Connect,
    /// <summary>Open only once this person has signed in.</summary>
    SignIn,
}
