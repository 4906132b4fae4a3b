namespace Ixrito.Markup;

/// <summary>A saved OpenAPI-derived connector: base URL, auth, endpoints, and schemas. (The entity is called
/// "Connector"; this is the type name.)</summary>
public sealed class ConnectorDocument
{
    /// <summary>Format version.</summary>
    public int Version { get; set; } = 1;

    /// <summary>Stable identity, independent of the display name and the file name. Forms bind to
    /// this, so renaming a connector no longer orphans them. Minted on load when absent.</summary>
    public string Id { get; set; } = "";

    /// <summary>Connector display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Base URL all endpoints resolve against (from the spec's servers).</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Authentication shape (secrets are per-user, not stored here).</summary>
    public ConnectorAuth Auth { get; set; } = new();

    /// <summary>Generated endpoints.</summary>
    public List<ConnectorEndpoint> Endpoints { get; set; } = new();

    /// <summary>Generated schema classes.</summary>
    public List<ConnectorSchema> Schemas { get; set; } = new();

    /// <summary>Folders created before anything was put in them. Empties out as endpoints claim the names.</summary>
    public List<string> EmptyFolders { get; set; } = new();
}
