namespace BriraBex;

/// <summary>Where the start screen is on the way to opening the app.</summary>
public enum StartStep
{
    Connect,
    /// <summary>
    /// Covers any step without its own layout, which shows only a title.
    /// </summary>
    Working,
    SignIn,
    Refused,
    Ready,
}
