/*
 * Wraps a shared HttpClient into typed calls for environments, teams, business units, role
 * assignments, promotion, products, releases, channel keys, product updates, health and
 * changesets. Read calls deserialize JSON lists and fall back to an empty list when the body is
 * JSON null. Write calls mostly come in pairs: a WithStatus method posts and passes the raw
 * response to PlatformAnswers.Read, and a plain twin reduces that PlatformResponse to a value, a
 * tuple or an error string. The class keeps no state beyond the client, so calls can run in any
 * order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixrito.Platform.Client;

/// <summary>Wire-level client over the environment and security endpoints, with status surfaced
/// for the interesting answers, plus the service pack (releases, packages, channel keys and the
/// product update channel).</summary>
public sealed class SecurityAdminClient
{
    /// <summary>
    /// Every path passed to it is relative, so the client must carry a BaseAddress; without one,
    /// HttpClient throws InvalidOperationException on the first request.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The client is stored as given and this class never disposes it, so its lifetime stays with
    /// the caller.
    /// </summary>
    public SecurityAdminClient(HttpClient http) => _http = http;

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status, and a JSON null body
    /// becomes an empty list through the ?? fallback.
    /// </summary>
    public async Task<IReadOnlyList<EnvironmentSummary>> ListEnvironmentsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<EnvironmentSummary>>("environments", ct) ?? new();

    /// <summary>
    /// Hands back Value without looking at IsSuccess; callers that need the status or the error
    /// text use the WithStatus twin.
    /// </summary>
    public async Task<EnvironmentSummary> CreateEnvironmentAsync(string name, string? type = null,
        string? defaultUrl = null, CancellationToken ct = default)
        => (await CreateEnvironmentWithStatusAsync(name, type, defaultUrl, ct)).Value;

    /// <summary>
    /// The anonymous object is serialized with web defaults, so a null type or defaultUrl is sent
    /// as an explicit JSON null rather than left out.
    /// </summary>
    public async Task<PlatformResponse<EnvironmentSummary>> CreateEnvironmentWithStatusAsync(string name,
        string? type = null, string? defaultUrl = null, CancellationToken ct = default)
        => await PlatformAnswers.Read<EnvironmentSummary>(
            await _http.PostAsJsonAsync("environments", new { name, type, defaultUrl }, ct), ct);

    public async Task<EnvironmentSummary> UpdateEnvironmentUrlAsync(string environmentId, string url, CancellationToken ct = default)
        => (await UpdateEnvironmentUrlWithStatusAsync(environmentId, url, ct)).Value;

    /// <summary>
    /// The id is escaped into the path, so an id containing a slash or a question mark stays one
    /// path segment.
    /// </summary>
    public async Task<PlatformResponse<EnvironmentSummary>> UpdateEnvironmentUrlWithStatusAsync(string environmentId,
        string url, CancellationToken ct = default)
        => await PlatformAnswers.Read<EnvironmentSummary>(
            await _http.PutAsJsonAsync($"environments/{Uri.EscapeDataString(environmentId)}", new { url }, ct), ct);

    /// <summary>
    /// A JSON null body yields null here, since there is no fallback as the list calls have.
    /// </summary>
    public Task<SecurityConfigView?> GetConfigAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync<SecurityConfigView>("security/config", ct);

    public async Task SetEnforcementAsync(bool on, CancellationToken ct = default)
    {
        var res = await _http.PutAsJsonAsync("security/config", new { enabled = on }, ct);
        // Throws HttpRequestException on any non-2xx answer, so a caller that returns normally
        // knows the flag was accepted.
        res.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<TeamView>> ListTeamsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<TeamView>>("security/teams", ct) ?? new();

    /// <summary>
    /// Reduces the PlatformResponse to a tuple in which exactly one side is set.
    /// </summary>
    public async Task<(TeamView? Team, string? Error)> CreateTeamAsync(string name, string entraGroupId,
        string? businessUnitId = null, CancellationToken ct = default)
    {
        var res = await CreateTeamWithStatusAsync(name, entraGroupId, businessUnitId, ct);
        if (res.IsSuccess) return (res.Value, null);
        // Only 409 gets a fixed message; any other failure shows just its numeric code, so a 500
        // reads "Create failed (500)." and the body's Error text is dropped.
        return (null, res.Status == HttpStatusCode.Conflict
            ? "A team is already bound to that Entra group."
            : $"Create failed ({(int)res.Status}).");
    }

    public async Task<PlatformResponse<TeamView>> CreateTeamWithStatusAsync(string name, string entraGroupId,
        string? businessUnitId = null, CancellationToken ct = default)
        => await PlatformAnswers.Read<TeamView>(
            await _http.PostAsJsonAsync("security/teams", new { name, entraGroupId, businessUnitId }, ct), ct);

    /// <summary>
    /// Unlike the other id paths, teamId is placed into the URL without escaping; a non-2xx answer
    /// throws.
    /// </summary>
    public async Task DeleteTeamAsync(string teamId, CancellationToken ct = default)
    {
        var res = await _http.DeleteAsync($"security/teams/{teamId}", ct);
        res.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// With no id the unfiltered list is fetched; with one it is escaped into the query string, so
    /// "a&amp;b" cannot add a second parameter.
    /// </summary>
    public async Task<IReadOnlyList<AssignmentView>> ListAssignmentsAsync(string? environmentId = null, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AssignmentView>>(
               environmentId is null ? "security/assignments" : $"security/assignments?environmentId={Uri.EscapeDataString(environmentId)}", ct)
           ?? new();

    public async Task<AssignmentView> AssignAsync(string teamId, string environmentId, RoleRefView role, CancellationToken ct = default)
        => (await AssignWithStatusAsync(teamId, environmentId, role, ct)).Value;

    /// <summary>
    /// The RoleRefView is serialized as a nested object under the "role" property.
    /// </summary>
    public async Task<PlatformResponse<AssignmentView>> AssignWithStatusAsync(string teamId, string environmentId,
        RoleRefView role, CancellationToken ct = default)
        => await PlatformAnswers.Read<AssignmentView>(
            await _http.PostAsJsonAsync("security/assignments", new { teamId, environmentId, role }, ct), ct);

    /// <summary>
    /// Throws on a non-2xx answer, like DeleteTeamAsync.
    /// </summary>
    public async Task UnassignAsync(string assignmentId, CancellationToken ct = default)
    {
        var res = await _http.DeleteAsync($"security/assignments/{assignmentId}", ct);
        res.EnsureSuccessStatusCode();
    }

    // ---- error-carrying twins ----

    private static (T? Value, string? Err) Pair<T>(PlatformResponse<T> res) where T : class
        => res.IsSuccess ? (res.Value!, null) : (null, res.Error);

    /// <summary>
    /// Pair, above, and this helper both return the error only on failure. Here a success with a
    /// null Value still yields (null, null, null), so a caller cannot tell that case apart from a
    /// failure by the Error field alone.
    /// </summary>
    private static (string? Id, string? Key, string? Error) Triple(PlatformResponse<MintedChannelKey> res)
        => res.IsSuccess ? (res.Value?.Id, res.Value?.Key, null) : (null, null, res.Error);

    public async Task<IReadOnlyList<BusinessUnitView>> ListBusinessUnitsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<BusinessUnitView>>("security/business-units", ct) ?? new();

    public async Task<BusinessUnitView> CreateBusinessUnitAsync(string name, string? parentId, CancellationToken ct = default)
        => (await CreateBusinessUnitWithStatusAsync(name, parentId, ct)).Value;

    /// <summary>
    /// parentId has no default here and may be null, which is sent as JSON null.
    /// </summary>
    public async Task<PlatformResponse<BusinessUnitView>> CreateBusinessUnitWithStatusAsync(
        string name, string? parentId, CancellationToken ct = default)
        => await PlatformAnswers.Read<BusinessUnitView>(
            await _http.PostAsJsonAsync("security/business-units", new { name, parentId }, ct), ct);

    /// <summary>The "what enforces what" status.</summary>
    public Task<GraphStatusView?> GetGraphStatusAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync<GraphStatusView>("security/graph-status", ct);

    /// <summary>
    /// Unlike the Pair-based twins, the error text carries both the code and the server's Error,
    /// for example "Promote failed (400): " followed by that text.
    /// </summary>
    public async Task<(PromoteResultView? Result, string? Error)> PromoteAsync(
        string appId, string toEnvironmentId, bool dryRun, string? versionId = null, CancellationToken ct = default)
    {
        var res = await PromoteWithStatusAsync(appId, toEnvironmentId, dryRun, versionId, ct);
        return res.IsSuccess ? (res.Value, null) : (null, $"Promote failed ({(int)res.Status}): {res.Error}");
    }

    /// <summary>
    /// versionId and dryRun go in the body next to the target environment, and the app id is
    /// escaped into the path.
    /// </summary>
    public async Task<PlatformResponse<PromoteResultView>> PromoteWithStatusAsync(
        string appId, string toEnvironmentId, bool dryRun, string? versionId = null, CancellationToken ct = default)
        => await PlatformAnswers.Read<PromoteResultView>(
            await _http.PostAsJsonAsync($"apps/{Uri.EscapeDataString(appId)}/promote",
                new { toEnvironmentId, versionId, dryRun }, ct), ct);

    public async Task<IReadOnlyList<AppRow>> ListAppsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AppRow>>("apps", ct) ?? new();

    // ---- application packages ----

    public async Task<IReadOnlyList<ProductRow>> ListProductsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<ProductRow>>("products", ct) ?? new();

    public async Task<(ProductRow? Product, string? Error)> CreateProductAsync(string name, string appId, CancellationToken ct = default)
    {
        var res = await CreateProductWithStatusAsync(name, appId, ct);
        // The status code is dropped here; it is only kept by CreateProductWithStatusAsync.
        return Pair(res);
    }

    public async Task<PlatformResponse<ProductRow>> CreateProductWithStatusAsync(string name, string appId, CancellationToken ct = default)
        => await PlatformAnswers.Read<ProductRow>(await _http.PostAsJsonAsync("products", new { name, appId }, ct), ct);

    public async Task<(ShipResultView? Result, string? Error)> ShipAsync(string productId, string notes, string? versionId = null, CancellationToken ct = default)
    {
        var res = await ShipWithStatusAsync(productId, notes, versionId, ct);
        return Pair(res);
    }

    /// <summary>
    /// notes is required while versionId may be null, and both are sent in the same body.
    /// </summary>
    public async Task<PlatformResponse<ShipResultView>> ShipWithStatusAsync(string productId, string notes, string? versionId = null, CancellationToken ct = default)
        => await PlatformAnswers.Read<ShipResultView>(
            await _http.PostAsJsonAsync($"products/{Uri.EscapeDataString(productId)}/ship", new { versionId, notes }, ct), ct);

    public async Task<IReadOnlyList<PackageRow>> ListPackagesAsync(string productId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<PackageRow>>($"products/{Uri.EscapeDataString(productId)}/packages", ct) ?? new();

    /// <summary>
    /// Same fetch pattern as ListPackagesAsync, but with the product's adoption path.
    /// </summary>
    public async Task<IReadOnlyList<AdoptionRow>> ListAdoptionAsync(string productId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AdoptionRow>>($"products/{Uri.EscapeDataString(productId)}/adoption", ct) ?? new();

    // releases

    public async Task<(ReleaseView? Release, string? Error)> CutReleaseAsync(string name, CancellationToken ct = default)
    {
        var res = await CutReleaseWithStatusAsync(name, ct);
        return Pair(res);
    }

    /// <summary>
    /// Only the name is sent; the returned ReleaseView is what identifies the release for later
    /// promotion.
    /// </summary>
    public async Task<PlatformResponse<ReleaseView>> CutReleaseWithStatusAsync(string name, CancellationToken ct = default)
        => await PlatformAnswers.Read<ReleaseView>(await _http.PostAsJsonAsync("releases", new { name }, ct), ct);

    public async Task<IReadOnlyList<ReleaseView>> ListReleasesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<ReleaseView>>("releases", ct) ?? new();

    public async Task<(ReleasePromoteResult? Result, string? Error)> PromoteReleaseAsync(
        string releaseId, string toEnvironmentId, bool dryRun, CancellationToken ct = default)
    {
        var res = await PromoteReleaseWithStatusAsync(releaseId, toEnvironmentId, dryRun, ct);
        return Pair(res);
    }

    /// <summary>
    /// Mirrors PromoteWithStatusAsync but targets a release id and sends no version.
    /// </summary>
    public async Task<PlatformResponse<ReleasePromoteResult>> PromoteReleaseWithStatusAsync(
        string releaseId, string toEnvironmentId, bool dryRun, CancellationToken ct = default)
        => await PlatformAnswers.Read<ReleasePromoteResult>(
            await _http.PostAsJsonAsync($"releases/{Uri.EscapeDataString(releaseId)}/promote",
                new { toEnvironmentId, dryRun }, ct), ct);

    /// <summary>
    /// Returns an empty list both for a JSON null body and for an environment reported with no
    /// contents.
    /// </summary>
    public async Task<IReadOnlyList<AppContentsView>> GetEnvironmentContentsAsync(
        string environmentId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AppContentsView>>(
               $"environments/{Uri.EscapeDataString(environmentId)}/contents", ct)
           ?? new();

    // channel keys

    public async Task<(string? Id, string? Key, string? Error)> MintKeyAsync(
        string customer, IEnumerable<string> productIds, string? notifyWebhookUrl = null, CancellationToken ct = default)
    {
        // The key id and key text come back as separate tuple members through Triple, so callers
        // never handle MintedChannelKey directly.
        var res = await MintKeyWithStatusAsync(customer, productIds, notifyWebhookUrl, ct);
        return Triple(res);
    }

    /// <summary>
    /// productIds is serialized as a JSON array; a lazily built sequence is enumerated during
    /// serialization.
    /// </summary>
    public async Task<PlatformResponse<MintedChannelKey>> MintKeyWithStatusAsync(
        string customer, IEnumerable<string> productIds, string? notifyWebhookUrl = null, CancellationToken ct = default)
        => await PlatformAnswers.Read<MintedChannelKey>(
            await _http.PostAsJsonAsync("channel-keys", new { customer, productIds, notifyWebhookUrl }, ct), ct);

    public async Task<IReadOnlyList<ChannelKeyRow>> ListKeysAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<ChannelKeyRow>>("channel-keys", ct) ?? new();

    /// <summary>
    /// Only the Error member survives; the status code is available from RevokeKeyWithStatusAsync.
    /// </summary>
    public async Task<string?> RevokeKeyAsync(string keyId, CancellationToken ct = default)
        => (await RevokeKeyWithStatusAsync(keyId, ct)).Error;

    /// <summary>
    /// Uses the non-generic PlatformResponse because no body value is read for a delete.
    /// </summary>
    public async Task<PlatformResponse> RevokeKeyWithStatusAsync(string keyId, CancellationToken ct = default)
        => await PlatformAnswers.Read(await _http.DeleteAsync($"channel-keys/{Uri.EscapeDataString(keyId)}", ct), ct);

    public async Task<string?> SetKeyWebhookAsync(string keyId, string? url, CancellationToken ct = default)
        => (await SetKeyWebhookWithStatusAsync(keyId, url, ct)).Error;

    /// <summary>
    /// A null url is sent as {"url":null}, not as an empty body.
    /// </summary>
    public async Task<PlatformResponse> SetKeyWebhookWithStatusAsync(string keyId, string? url, CancellationToken ct = default)
        => await PlatformAnswers.Read(await _http.PutAsJsonAsync($"channel-keys/{Uri.EscapeDataString(keyId)}/webhook", new { url }, ct), ct);

    public async Task<(string? Id, string? Key, string? Error)> RotateKeyAsync(string keyId, CancellationToken ct = default)
    {
        var res = await RotateKeyWithStatusAsync(keyId, ct);
        return Triple(res);
    }

    /// <summary>
    /// The empty anonymous object makes the body the JSON text {}, so the POST still carries a JSON
    /// content type.
    /// </summary>
    public async Task<PlatformResponse<MintedChannelKey>> RotateKeyWithStatusAsync(string keyId, CancellationToken ct = default)
        => await PlatformAnswers.Read<MintedChannelKey>(
            await _http.PostAsJsonAsync($"channel-keys/{Uri.EscapeDataString(keyId)}/rotate", new { }, ct), ct);

    // product update

    public async Task<(ProductUpdateStatus? Status, string? Error)> GetProductUpdatesAsync(CancellationToken ct = default)
    {
        var res = await GetProductUpdatesWithStatusAsync(ct);
        return Pair(res);
    }

    /// <summary>
    /// A plain GET, passed through PlatformAnswers.Read so that failures come back as a status and
    /// an error instead of an exception.
    /// </summary>
    public async Task<PlatformResponse<ProductUpdateStatus>> GetProductUpdatesWithStatusAsync(CancellationToken ct = default)
        => await PlatformAnswers.Read<ProductUpdateStatus>(await _http.GetAsync("product/updates", ct), ct);

    public async Task<(ProductUpdateResult? Result, string? Error)> ApplyProductUpdateAsync(
        int? version, bool dryRun, CancellationToken ct = default)
    {
        var res = await ApplyProductUpdateWithStatusAsync(version, dryRun, ct);
        return Pair(res);
    }

    /// <summary>
    /// A null version is serialized as JSON null next to dryRun.
    /// </summary>
    public async Task<PlatformResponse<ProductUpdateResult>> ApplyProductUpdateWithStatusAsync(
        int? version, bool dryRun, CancellationToken ct = default)
        => await PlatformAnswers.Read<ProductUpdateResult>(
            await _http.PostAsJsonAsync("product/updates/apply", new { version, dryRun }, ct), ct);

    // The connected edition. Null when the API is unreachable or does not report the field.
    // Transport failures only — programming errors must surface, not be swallowed into an
    // unknown mode.
    public async Task<string?> GetEditionAsync(CancellationToken ct = default)
    {
        // Each catch below maps one kind of failure to null; anything else propagates.
        try
        {
            var health = await _http.GetFromJsonAsync<Dictionary<string, string>>("health", ct);
            // Returns the value only when the key exists and is non-empty, so an "edition" of ""
            // also gives null.
            return health?.TryGetValue("edition", out var value) == true && value is { Length: > 0 } ? value : null;
        }
        catch (HttpRequestException)
        {
            // Raised for connection failures and also by GetFromJsonAsync when the status is not a
            // success.
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter keeps cancellation by the caller's own token propagating; only a
            // cancellation the caller did not ask for, such as the HttpClient timeout, becomes
            // null.
            return null;
        }
        catch (JsonException)
        {
            // Raised when the health body does not deserialize into a string-to-string map, for
            // example when any value is a number or an object.
            return null;
        }
    }

    // ---- changeset management ----

    /// <summary>The workbench's changes, by status (defaults to "done").</summary>
    public async Task<IReadOnlyList<ChangesetRow>> ListChangesetsAsync(string status = "done", CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<ChangesetRow>>($"changesets?status={Uri.EscapeDataString(status)}", ct) ?? new();

    /// <summary>Discard one changeset. Returns an error string, or null.</summary>
    public async Task<string?> DiscardChangesetAsync(string changesetId, CancellationToken ct = default)
        => (await DiscardChangesetWithStatusAsync(changesetId, ct)).Error;

    /// <summary>
    /// The changeset id is escaped into the path, and the result is the non-generic
    /// PlatformResponse.
    /// </summary>
    public async Task<PlatformResponse> DiscardChangesetWithStatusAsync(string changesetId, CancellationToken ct = default)
        => await PlatformAnswers.Read(await _http.DeleteAsync($"changesets/{Uri.EscapeDataString(changesetId)}", ct), ct);

    /// <summary>
    /// Same tuple shape as the other Pair-based twins: either the rollup result or the server's
    /// error text.
    /// </summary>
    public async Task<(RollupResultView? Result, string? Error)> RollupAsync(
        string appId, IEnumerable<string> changesetIds, CancellationToken ct = default)
        => Pair(await RollupWithStatusAsync(appId, changesetIds, ct));

    /// <summary>
    /// The id sequence is serialized as a JSON array, and the app id travels in the body rather
    /// than in the path.
    /// </summary>
    public async Task<PlatformResponse<RollupResultView>> RollupWithStatusAsync(
        string appId, IEnumerable<string> changesetIds, CancellationToken ct = default)
        => await PlatformAnswers.Read<RollupResultView>(
            await _http.PostAsJsonAsync("changesets/rollup", new { appId, changesetIds }, ct), ct);
}
