namespace Ixrito.Markup;

/// <summary>
/// The catalogue of HTTP methods an endpoint may declare: <c>GET · QUERY · POST · PUT · PATCH · DELETE</c>.
/// <c>HttpClient</c> has no verb-method for <c>QUERY</c>, so the emitter sends any non-direct
/// method through an <c>HttpRequestMessage</c>.
/// </summary>
public static class ConnectorMethods
{
    /// <summary>The known methods, in canonical written order.</summary>
    public static readonly string[] All = ["GET", "QUERY", "POST", "PUT", "PATCH", "DELETE"];

    /// <summary>The canonical written form — trimmed, uppercased.</summary>
    public static string Normalize(string method) => method.Trim().ToUpperInvariant();

    /// <summary>True for the known catalogue methods (after <see cref="Normalize"/>).</summary>
    public static bool IsKnown(string method) => All.Contains(Normalize(method));

    /// <summary>Whether a method carries a request body — false for
    /// <c>GET</c>/<c>HEAD</c>/<c>DELETE</c>/<c>OPTIONS</c>/<c>TRACE</c>, true otherwise.</summary>
    public static bool CarriesBody(string method)
    {
        // Trimmed and uppercased first, so " get " or "Delete" is treated as GET or DELETE; any
        // unknown word, including QUERY or an empty string, counts as carrying a body.
        var canonical = Normalize(method);
        // Only these five verbs are excluded; the emitter still attaches a body to QUERY and other
        // non-direct methods when a request schema is declared.
        return canonical is not ("GET" or "HEAD" or "DELETE" or "OPTIONS" or "TRACE");
    }
}
