namespace Ixrito.Administration.Application;

/// <summary>
/// NoEdition, Locked and Open are the session states the console can be in.
/// </summary>
public enum SessionMode
{
    NoEdition,
    Locked,
    Open,

    // The names the session and the pages use for the same states.
    SignedIn = Open,
    FeatureAdmin = Open,
    WithoutAccount = Locked,
    FeatureUser = Locked
}
