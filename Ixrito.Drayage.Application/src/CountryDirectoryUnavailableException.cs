namespace Ixrito.Drayage.Application;

/// <summary>
/// Raised when the ISO country list cannot be loaded, so no country can be picked right now.
/// </summary>
public sealed class CountryDirectoryUnavailableException(Exception inner) : Exception(
    "The ISO country list could not be reached, so no country can be picked right now.", inner);
