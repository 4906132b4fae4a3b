using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Application.Relay;

/// <summary>
/// The relay channel over HTTP: every relayed interface is one POST
/// envelope exchange on the path-prefixed endpoints served by the peer.
/// A call body is the RelayCall envelope; a unary answer
/// is the RelayReply envelope (a server fault comes back as an ordinary
/// reply; a non-2xx status with an unparseable body degrades to a fault
/// reply); a stream is the same envelope answered as a newline-delimited
/// sequence of RelayReply lines, a fault surfacing as the reply that ends
/// the sequence. The transport is device-agnostic: the peer is whatever
/// HttpClient the device configured.
/// </summary>
public sealed class HttpRelayTransport : IRelayTransport
{
    private static readonly MediaTypeHeaderValue Json = new("application/json");

    private readonly HttpClient _http;
    private readonly string _prefix;

    public HttpRelayTransport(HttpClient http, string prefix = "relay/")
    {
        _http = http;
        _prefix = prefix;
    }

    /// <summary>One unary call: the reply envelope parsed off the wire.</summary>
    public async Task<RelayReply> SendAsync(RelayCall call, CancellationToken ct)
    {
        // The unary call buffers the whole response, so ReadReplyAsync can read the body after the
        // status check without streaming.
        using var response = await _http
            .SendAsync(Request(call, "call"), ct)
            .ConfigureAwait(false);
        return await ReadReplyAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One streaming call: RelayReply lines parsed off the wire. A non-2xx
    /// response surfaces its parsed reply (else a synthesised fault); a 2xx
    /// is read line by line.
    /// </summary>
    public async IAsyncEnumerable<RelayReply> StreamAsync(
        RelayCall call,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Headers-only completion lets lines be yielded as they arrive instead of waiting for the
        // full stream body.
        using var response = await _http
            .SendAsync(Request(call, "stream"), HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A failed status ends the sequence after one reply, which is either the server's
            // fault envelope or a synthesised fault.
            yield return await ReadReplyAsync(response, ct).ConfigureAwait(false);
            yield break;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Blank lines, such as a trailing newline, are skipped so they are not parsed as JSON
            // and do not fail the stream.
            if (line.Length == 0)
            {
                continue;
            }

            yield return JsonSerializer.Deserialize(line, RelayJson.Default.RelayReply)
                ?? RelayReply.Failed(new RelayFault(
                    "failed", "The server sent an empty reply line."));
        }
    }

    private HttpRequestMessage Request(RelayCall call, string verb) =>
        new(HttpMethod.Post, _prefix + verb)
        {
            Content = new ByteArrayContent(
                JsonSerializer.SerializeToUtf8Bytes(call, RelayJson.Default.RelayCall))
            {
                Headers = { ContentType = Json }
            }
        };

    private static async Task<RelayReply> ReadReplyAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        try
        {
            // A parsed reply is accepted on a non-2xx status only if it carries a fault; a
            // faultless envelope with an error status falls through to the status-based fault.
            if (bytes.Length > 0
                && JsonSerializer.Deserialize(bytes, RelayJson.Default.RelayReply) is { } reply
                && (reply.Fault is not null || response.IsSuccessStatusCode))
            {
                return reply;
            }
        }
        catch (JsonException)
        {
            // Not a RelayReply envelope: synthesise from the status.
        }

        // Reached for an empty body, a non-envelope body, a JSON null, or a success-shaped reply
        // on an error status; for example HTTP 503 becomes code "unavailable" with the message
        // "The relay answered HTTP 503."
        return RelayReply.Failed(new RelayFault(
            CodeOf(response.StatusCode),
            $"The relay answered HTTP {(int)response.StatusCode}."));
    }

    /// <summary>
    /// A missing method maps 404 to "unknown_method"; any status not listed, including 500, becomes
    /// "failed".
    /// </summary>
    private static string CodeOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "unauthorized",
        HttpStatusCode.Forbidden => "forbidden",
        HttpStatusCode.NotFound => "unknown_method",
        HttpStatusCode.BadRequest => "bad_request",
        HttpStatusCode.BadGateway or
        HttpStatusCode.ServiceUnavailable or
        HttpStatusCode.GatewayTimeout => "unavailable",
        _ => "failed"
    };
}
