/*
 * Reads published app data from an injected HttpClient as JSON, using paths relative to its base
 * address. It covers the app list, one app's published version, a version's files as a
 * string-to-string map, and an environment's data connection. The calls share no state and need no
 * order.
 */
using System.Net.Http.Json;
using Ixrito.Application;

namespace Ixrito.Platform.Client;

public sealed class PublishedAppClient
{
    private readonly HttpClient _http;

    public PublishedAppClient(HttpClient http) { _http = http; }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status; only a JSON null body yields the empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<AppSummary>> ListAppsAsync() =>
        await _http.GetFromJsonAsync<List<AppSummary>>("apps") ?? new List<AppSummary>();

    public async Task<VersionSummary?> GetPublishedAsync(string appId)
    {
        var r = await _http.GetAsync($"apps/{appId}/published");
        return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<VersionSummary>() : null;
    }

    public async Task<Dictionary<string, string>?> GetFilesAsync(string appId, string versionId)
    {
        var r = await _http.GetAsync($"apps/{appId}/versions/{versionId}/files");
        return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<Dictionary<string, string>>() : null;
    }

    public async Task<DataConnectionInfo> GetDataConnectionAsync(string environmentId)
    {
        try
        {
            // Escaping keeps an id such as "a/b" as the single segment "a%2Fb".
            var r = await _http.GetAsync($"environments/{Uri.EscapeDataString(environmentId)}/data-connection");
            return r.IsSuccessStatusCode
                ? (await r.Content.ReadFromJsonAsync<DataConnectionInfo>() ?? new DataConnectionInfo(false, null))
                : new DataConnectionInfo(false, null);
        }
        catch (HttpRequestException)
        {
            // Transport failures give the same (false, null) result as a non-success status or a
            // null body.
            return new DataConnectionInfo(false, null);
        }
    }
}
