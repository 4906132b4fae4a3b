namespace Ixrito.Markup;

/// <summary>
/// Declares two endpoint origins, OpenApi and Manual, with no attached behavior.
/// </summary>
public enum EndpointOrigin
{
    OpenApi,
    Manual,
}
