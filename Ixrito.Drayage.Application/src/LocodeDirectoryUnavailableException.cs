namespace Ixrito.Drayage.Application;

/// <summary>
/// Raised when the published LOCODE list cannot be reached.
/// </summary>
public sealed class LocodeDirectoryUnavailableException(Exception inner)
    : Exception("The published LOCODE list could not be reached, so no place can be looked up right now.", inner);
