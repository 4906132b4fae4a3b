namespace Ixrito.Drayage.Application;

/// <summary>
/// Raised when the cities' postal codes cannot be reached.
/// </summary>
public sealed class PostalCodeDirectoryUnavailableException(Exception inner)
    : Exception("The cities' postal codes could not be reached, so no city can be read right now.", inner);
