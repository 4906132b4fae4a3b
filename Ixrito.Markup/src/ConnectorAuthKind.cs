namespace Ixrito.Markup;

/// <summary>
/// Declares connector auth kinds: none, API key, bearer token or basic.
/// </summary>
public enum ConnectorAuthKind
{
    None,
    ApiKey,
    Bearer,
    Basic,
}
