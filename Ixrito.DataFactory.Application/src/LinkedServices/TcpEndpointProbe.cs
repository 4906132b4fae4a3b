/*
 * Turns an endpoint into a host and port, then checks that something answers there with a bare TCP
 * connect. Target reads the text in stages: it first pulls the value out of a connection-string
 * setting, then parses it either as a URL or as a host with an optional port. A missing port is
 * filled from the scheme, then from the service kind. ProbeAsync connects only once Target has
 * found a target, and it turns timeouts and socket errors into readable failure reasons.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>
/// Tests a linked service by opening a TCP connection to its endpoint and closing it again: the
/// handshake and nothing more. The endpoint may be a URL (<c>https://host/path</c>,
/// <c>mongodb://host:27017</c>), <c>host:port</c>, or a connection string with a <c>Server=</c>,
/// <c>Host=</c> or <c>Endpoint=</c> setting; where it carries no port, the scheme's or the kind's
/// usual port is tried.
/// </summary>
public sealed class TcpEndpointProbe : IEndpointProbe
{
    /// <summary>How long a handshake may take before the endpoint counts as not answering.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public async Task<ProbeResult> ProbeAsync(string kind, string endpoint, CancellationToken ct = default)
    {
        // When Target returns a message, no socket is opened and that message becomes the failure
        // reason.
        if (Target(kind, endpoint, out var host, out var port) is { } problem)
        {
            return ProbeResult.Failed(problem);
        }

        using var client = new TcpClient();
        // The linked source stops the connect on either the caller's cancellation or the timeout.
        // A cancellation by the caller is not caught by the filter below, so it reaches the caller
        // instead of being reported as a timeout.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        try
        {
            await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return ProbeResult.Ok;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ProbeResult.Failed($"{host}:{port} did not answer within {Timeout.TotalSeconds:0} s.");
        }
        catch (SocketException ex)
        {
            // Each socket error code gets its own reason, and any other code falls back to the
            // exception message.
            return ProbeResult.Failed(ex.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => $"{host}:{port} refused the connection — nothing is listening there.",
                SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => $"The host {host} could not be found.",
                SocketError.TimedOut => $"{host}:{port} did not answer within {Timeout.TotalSeconds:0} s.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => $"{host} cannot be reached from here.",
                _ => $"{host}:{port}: {ex.Message}",
            });
        }
    }

    /// <summary>Reads the host and port to test; returns why it cannot, or null.</summary>
    private static string? Target(string kind, string endpoint, out string host, out int port)
    {
        host = "";
        port = 0;
        // A null endpoint is treated the same as an empty one.
        var text = (endpoint ?? "").Trim();
        if (text.Length == 0)
        {
            return "The service has no endpoint to test.";
        }

        string? scheme = null;
        // For example, "Server=db1,1433;Database=x" is reduced to "db1,1433", which then goes
        // through the host-and-port branch below.
        if (ConnectionSetting().Match(text) is { Success: true } setting)
        {
            text = setting.Groups[1].Value.Trim();
        }

        // The "://" check keeps forms such as "db1:5432" out of URL parsing, so they reach the
        // host-and-port pattern.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0 && text.Contains("://", StringComparison.Ordinal))
        {
            scheme = uri.Scheme;
            host = uri.Host.Trim('[', ']');
            // A port of -1 means the port is filled in later. HasExplicitPort makes sure a port
            // written in the URL is kept, even when it equals the scheme's default.
            port = uri.IsDefaultPort && !HasExplicitPort(text) ? -1 : uri.Port;
        }
        else
        {
            // tcp:host,1433 (SQL Server), host:port, [v6]:port or a bare host.
            var plain = text.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? text[4..] : text;
            // Anything after the first slash or semicolon is dropped, so "db1:5432/app" becomes
            // "db1:5432".
            plain = plain.Split(['/', ';'], 2)[0];
            if (HostPort().Match(plain) is not { Success: true } m)
            {
                return $"\"{endpoint}\" does not name a host to test.";
            }

            // Group 1 holds a bracketed IPv6 address without its brackets, and group 2 holds a
            // plain host name.
            host = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            // Up to five digits are allowed here, so a value such as 99999 gets through and is
            // refused by the range check below.
            port = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : -1;
        }

        if (port < 0)
        {
            port = UsualPort(scheme) ?? UsualPort(kind) ?? 0;
        }

        if (port is < 1 or > 65535)
        {
            return $"\"{endpoint}\" names no port, and a {kind} service has no usual one to try.";
        }

        return host.Length == 0 ? $"\"{endpoint}\" does not name a host to test." : null;
    }

    private static bool HasExplicitPort(string url) => ExplicitPort().IsMatch(url);

    /// <summary>The port a scheme or kind of service listens on by default.</summary>
    private static int? UsualPort(string? name)
    {
        // The order of the checks matters. "postgresql" and "mysql" must match before the plain
        // "sql" check, and "sftp" before "ftp". Exact "http" gets 80, while "https" gets 443.
        var n = (name ?? "").ToLowerInvariant();
        return n switch
        {
            _ when n.Contains("postgres") => 5432,
            _ when n.Contains("mysql") || n.Contains("mariadb") => 3306,
            _ when n.Contains("mongo") || n.Contains("cosmos") => 27017,
            _ when n.Contains("sql") => 1433,
            _ when n.Contains("oracle") => 1521,
            _ when n.Contains("redis") => 6379,
            _ when n.Contains("kafka") => 9092,
            _ when n.Contains("sftp") || n.Contains("ssh") => 22,
            _ when n.Contains("ftp") => 21,
            _ when n.Contains("smtp") => 587,
            _ when n.Contains("imap") => 993,
            _ when n == "http" || n == "ws" => 80,
            _ when n.Contains("http") || n.Contains("rest") || n.Contains("blob") || n.Contains("adls") || n.Contains("lake")
                || n.Contains("storage") || n.Contains("s3") || n.Contains("snowflake") || n.Contains("api") || n == "wss" => 443,
            _ => null,
        };
    }

    private static readonly Regex ConnectionSettingPattern = new(@"(?:^|;)\s*(?:server|host|data source|address|addr|endpoint|hostname)\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
    private static Regex ConnectionSetting() => ConnectionSettingPattern;

    /// <summary>
    /// The port may follow a colon or a comma, as in "host,1433".
    /// </summary>
    private static readonly Regex HostPortPattern = new(@"^(?:\[([0-9a-fA-F:.]+)\]|([^\s:,\[\]]+))(?:[:,](\d{1,5}))?$");
    private static Regex HostPort() => HostPortPattern;

    /// <summary>
    /// User info and a bracketed host are skipped, so only digits after the host's colon count as a
    /// port.
    /// </summary>
    private static readonly Regex ExplicitPortPattern = new(@"^[a-z][a-z0-9+.\-]*://(?:[^/@]*@)?(?:\[[^\]]+\]|[^/:?#]+):\d+", RegexOptions.IgnoreCase);
    private static Regex ExplicitPort() => ExplicitPortPattern;
}
