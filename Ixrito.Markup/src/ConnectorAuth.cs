namespace Ixrito.Markup;

/// <summary>
/// The connector's authentication shape. Only the type and (for API keys) the header/param name live
/// here, so the connector is shareable; actual secrets (API key, OAuth client secret) are per-user and
/// stored separately, never in the connector file.
/// </summary>
public sealed class ConnectorAuth
{
    /// <summary>none | apiKey | oauth2.</summary>
    public string Type { get; set; } = "none";

    /// <summary>Header name (apiKey, header location; else Authorization).</summary>
    public string Name { get; set; } = "Authorization";

    /// <summary>apiKey placement: header or query.</summary>
    public string Location { get; set; } = "header";

    /// <summary>oauth2: grant type — client_credentials or password.</summary>
    public string FlowType { get; set; } = "client_credentials";

    /// <summary>oauth2: token URL.</summary>
    public string TokenUrl { get; set; } = "";

    /// <summary>oauth2 client_credentials: scopes, space-separated.</summary>
    public string Scopes { get; set; } = "";
}
