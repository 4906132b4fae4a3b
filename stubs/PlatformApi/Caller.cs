// A stand-in for the Ixrito platform API, for running this project here: not the product's server.
// Who is calling: read from the bearer token's claims. The stand-in cannot check Microsoft's signature,
// so it reads the token's payload and its expiry only; it listens on 127.0.0.1 alone.

using System.Text;
using System.Text.Json;

namespace PlatformApi;

public sealed record Caller(string Oid, string TenantId, string UserName, IReadOnlyList<string> Groups)
{
    /// <summary>No token, or one that cannot be read.</summary>
    public static readonly Caller Anonymous = new("", "", "anonymous", []);

    public bool IsSignedIn => Oid.Length > 0;

    /// <summary>The caller behind an Authorization header; Anonymous when there is none or it does not read.</summary>
    public static Caller From(string? authorization, DateTimeOffset now)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return Anonymous;
        var parts = authorization["Bearer ".Length..].Trim().Split('.');
        if (parts.Length < 2) return Anonymous;
        try
        {
            using var payload = JsonDocument.Parse(Base64Url(parts[1]));
            var claims = payload.RootElement;
            if (claims.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                && DateTimeOffset.FromUnixTimeSeconds(seconds) <= now)
                return Anonymous;
            var oid = Text(claims, "oid") ?? Text(claims, "sub");
            if (string.IsNullOrEmpty(oid)) return Anonymous;
            var groups = claims.TryGetProperty("groups", out var g) && g.ValueKind == JsonValueKind.Array
                ? g.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList()
                : [];
            return new Caller(
                oid,
                Text(claims, "tid") ?? "",
                Text(claims, "preferred_username") ?? Text(claims, "upn") ?? Text(claims, "name") ?? oid,
                groups);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            return Anonymous;
        }
    }

    private static string? Text(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static byte[] Base64Url(string s)
    {
        var b = new StringBuilder(s.Replace('-', '+').Replace('_', '/'));
        while (b.Length % 4 != 0) b.Append('=');
        return Convert.FromBase64String(b.ToString());
    }
}
