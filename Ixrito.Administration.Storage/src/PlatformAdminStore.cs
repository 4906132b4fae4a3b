using System.Net;
using System.Net.Http.Json;
using Ixrito.Administration.Application;
using Ixrito.Persistence;
using Ixrito.Platform.Client;

namespace Ixrito.Administration.Storage;

/// <summary>
/// The managing platform.
/// <para>
/// Environments, teams, business units and assignments are served by
/// <see cref="SecurityAdminClient" />, as are the channel keys and the security
/// configuration beside them. The two exceptions are the user list and the
/// entity-layer service keys: they refuse in the open, because the platform has
/// no endpoint for them yet.
/// </para>
/// </summary>
public sealed class PlatformAdminStore :
    IPlatformStatus, IEnvironmentAdmin, IAdminDirectory, IApiKeys, ISecurityAdmin
{
    /// <summary>The refusal for the two calls there is still no endpoint for.</summary>
    public const string NoUsersEndpoint = "The platform has no user list (GET /users) and no invite endpoint yet.";

    /// <summary>The refusal for the entity-layer keys there is still no endpoint for.</summary>
    public const string NoServiceKeysEndpoint = "The platform has no entity-API service keys (GET /api-keys) yet.";

    /// <summary>What descriptive objects say: "Refused this account (403)."</summary>
    public const string Refusal = "Refused this account (403).";

    /// <summary>What descriptive objects say: "Needs a signed-in account (401)."</summary>
    public const string NotSignedIn = "Needs a signed-in account (401).";

    /// <summary>The refusal carried when the platform's answer is empty or broken.</summary>
    public const string Incomplete = "The platform's answer was incomplete.";

    private readonly HttpClient _http;

    private readonly SecurityAdminClient _client;
    private readonly MakerClient _maker;

    public PlatformAdminStore(HttpClient http)
    {
        // A null client fails here, at construction, not on the first call.
        ArgumentNullException.ThrowIfNull(http);
        // Relative paths such as "health" resolve against BaseAddress, so the client must have one
        // set. Address reports that same base address.
        _http = http;
        // Both clients share the one HttpClient, so they share its cookies - one
        // credential, one sign-in.
        _client = new SecurityAdminClient(http);
        _maker = new MakerClient(http);
    }

    // The edition is the platform's to give: /health is anonymous and names it.
    public async Task<PlatformAnswer<AdministrationEdition>> ReadEditionAsync(CancellationToken ct = default) => await Read(async () =>
    {
        // A body that isn't a flat string-to-string object throws a JsonException, which Read does
        // not catch. A non-success status throws HttpRequestException, which becomes a no-answer
        // result.
        var health = await _http.GetFromJsonAsync<Dictionary<string, string>>("health", ct)
            .ConfigureAwait(false);

        // Edition names are matched exactly and are case-sensitive. An unfamiliar edition is
        // reported by name rather than mapped to a default.
        return health is not null && health.TryGetValue("edition", out var edition)
            ? edition switch
            {
                "customer" => PlatformAnswer<AdministrationEdition>.Ok(AdministrationEdition.Customer),
                "factory" => PlatformAnswer<AdministrationEdition>.Ok(AdministrationEdition.Factory),
                _ => PlatformAnswer<AdministrationEdition>.Failed(
                    $"The platform reported edition '{edition}', which this module does not know."),
            }
            : PlatformAnswer<AdministrationEdition>.Failed(
                "The platform's /health names no edition.");
    });

    /// <summary>Where this store reads - the process's own answer, never the browser's.</summary>
    public string? Address => _http.BaseAddress?.ToString();

    // /me is the signed-in user. A successful answer without a body is incomplete; a
    // signed-out caller and a refused one are the named cases.
    public async Task<PlatformAnswer<SignedInAccount>> ReadAccountAsync(CancellationToken ct = default) => await Read(async () =>
    {
        var me = await _maker.GetMeWithStatusAsync(ct).ConfigureAwait(false);

        // Success with an empty body is Incomplete, not signed out. A missing organisation maps to
        // null, which still counts as a complete account.
        if (me.IsSuccess)
            return me.Value is { } v
                ? PlatformAnswer<SignedInAccount>.Ok(new SignedInAccount(
                    v.UserName, v.TenantId,
                    v.Organisation is { } o ? new AdminOrganisation(o.Id, o.Name, o.Reason) : null))
                : PlatformAnswer<SignedInAccount>.Failed(Incomplete);

        // 401 is checked before IsRefused, so a signed-out caller is named as such and not
        // reported as refused.
        if (me.Status == HttpStatusCode.Unauthorized)
            return PlatformAnswer<SignedInAccount>.SignedOut(NotSignedIn);

        if (me.IsRefused) return PlatformAnswer<SignedInAccount>.Refused(Refusal);

        // Any other status, such as 404 or 500, is reported with its number.
        return PlatformAnswer<SignedInAccount>.Failed($"The platform answered {(int)me.Status} for /me.");
    });

    public async Task<PlatformAnswer<IReadOnlyList<AdminEnvironment>>> ListAsync(CancellationToken ct = default) =>
        await Read(async () =>
        {
            // The list is copied so callers get a list this store owns. An empty platform list
            // gives Ok with zero items, not a failure.
            var list = new List<AdminEnvironment>();
            // The client's list is assumed never to be null. A null would throw from Select, and
            // Read would not catch it.
            list.AddRange((await _client.ListEnvironmentsAsync().ConfigureAwait(false)).Select(Map));
            return PlatformAnswer<IReadOnlyList<AdminEnvironment>>.Ok(list);
        });

    public async Task<PlatformAnswer<AdminEnvironment>> CreateAsync(
        string name, EnvironmentType type, string? url = null, CancellationToken ct = default) =>
        await Read(async () => Written(
            await _client.CreateEnvironmentAsync(name, PlatformType(type), url).ConfigureAwait(false),
            Map,
            $"The platform refused to create '{name}' ({Label(type)})."));

    public async Task<PlatformAnswer<AdminEnvironment>> SetUrlAsync(
        string environmentId, string? url, CancellationToken ct = default) =>
        await Read(async () => Written(
            await _client.UpdateEnvironmentUrlAsync(environmentId, url).ConfigureAwait(false),
            Map,
            "The platform refused the URL."));

    public async Task<PlatformAnswer<PromoteOutcome>> PromoteAsync(
        string appId, string toEnvironmentId, bool dryRun, CancellationToken ct = default) =>
        await Read(async () =>
        {
            // ct is not passed on here or in the other SecurityAdminClient calls. Only the /health
            // and /me reads can be cancelled.
            var (result, error) = await _client
                .PromoteAsync(appId, toEnvironmentId, dryRun, versionId: null)
                .ConfigureAwait(false);

            // The plan decides success even for a dry run. A result with no plan fails with the
            // platform's error, or Incomplete when the platform gave none.
            return result?.Plan is null
                ? PlatformAnswer<PromoteOutcome>.Failed(error ?? Incomplete)
                : PlatformAnswer<PromoteOutcome>.Ok(new PromoteOutcome(
                    result.DryRun,
                    result.Version,
                    result.ToEnvironment,
                    result.Plan.CollectionsToCreate,
                    result.Plan.Warnings));
        });

    public async Task<PlatformAnswer<IReadOnlyList<AdminTeam>>> ListTeamsAsync(CancellationToken ct = default) =>
        await Read(async () =>
        {
            var list = new List<AdminTeam>();
            list.AddRange((await _client.ListTeamsAsync().ConfigureAwait(false)).Select(Map));
            return PlatformAnswer<IReadOnlyList<AdminTeam>>.Ok(list);
        });

    public async Task<PlatformAnswer<AdminTeam>> CreateTeamAsync(
        string name, string entraGroupId, string businessUnitId, CancellationToken ct = default) =>
        await Read(async () =>
        {
            // The platform's own error text is used when it gives one, so the administrator sees
            // the real reason.
            var (team, error) = await _client
                .CreateTeamAsync(name, entraGroupId, businessUnitId)
                .ConfigureAwait(false);

            return team is null
                ? PlatformAnswer<AdminTeam>.Failed(error ?? "The platform refused the team.")
                : PlatformAnswer<AdminTeam>.Ok(Map(team));
        });

    public async Task<PlatformAnswer<Done>> DeleteTeamAsync(string teamId, CancellationToken ct = default) =>
        await Read(async () =>
        {
            // This always answers Ok once the call returns. Any refusal here can only show up as
            // an exception from the client.
            await _client.DeleteTeamAsync(teamId).ConfigureAwait(false);
            return PlatformAnswer<Done>.Ok(new Done());
        });

    public async Task<PlatformAnswer<IReadOnlyList<AdminBusinessUnit>>> ListBusinessUnitsAsync(CancellationToken ct = default) =>
        await Read(async () =>
        {
            var list = new List<AdminBusinessUnit>();
            list.AddRange((await _client.ListBusinessUnitsAsync().ConfigureAwait(false)).Select(Map));
            return PlatformAnswer<IReadOnlyList<AdminBusinessUnit>>.Ok(list);
        });

    public async Task<PlatformAnswer<AdminBusinessUnit>> CreateBusinessUnitAsync(
        string name, string? parentId, CancellationToken ct = default) =>
        await Read(async () => Written(
            await _client.CreateBusinessUnitAsync(name, parentId).ConfigureAwait(false),
            Map,
            $"The platform refused the business unit '{name}'."));

    public async Task<PlatformAnswer<IReadOnlyList<AdminAssignment>>> ListAssignmentsAsync(
        string environmentId, CancellationToken ct = default) =>
        await Read(async () =>
        {
            var list = new List<AdminAssignment>();
            // Assignments with no role are dropped silently rather than failing the whole list. A
            // list of five with one roleless entry therefore comes back with four.
            list.AddRange((await _client.ListAssignmentsAsync(environmentId).ConfigureAwait(false))
                .Where(a => a.Role is not null)
                .Select(Map));

            return PlatformAnswer<IReadOnlyList<AdminAssignment>>.Ok(list);
        });

    public async Task<PlatformAnswer<AdminAssignment>> AssignAsync(
        string teamId, string environmentId, AdminRole role, CancellationToken ct = default) =>
        await Read(async () =>
        {
            var result = await _client
                .AssignAsync(teamId, environmentId, new RoleRefView(role.Kind, role.Name, role.AppId, role.RoleId))
                .ConfigureAwait(false);

            // A null result means the platform refused. A result without a role counts as
            // incomplete, because Map cannot build an AdminRole from it.
            return result is null
                ? PlatformAnswer<AdminAssignment>.Failed("The platform refused the assignment.")
                : result.Role is null
                    ? PlatformAnswer<AdminAssignment>.Failed(Incomplete)
                    : PlatformAnswer<AdminAssignment>.Ok(Map(result));
        });

    public async Task<PlatformAnswer<Done>> UnassignAsync(string assignmentId, CancellationToken ct = default) =>
        await Read(async () =>
        {
            await _client.UnassignAsync(assignmentId).ConfigureAwait(false);
            return PlatformAnswer<Done>.Ok(new Done());
        });

    // The platform has no GET /users and no invite endpoint, so the user list refuses.
    public Task<PlatformAnswer<IReadOnlyList<AdminUser>>> ListUsersAsync(CancellationToken ct = default) =>
        Task.FromResult(PlatformAnswer<IReadOnlyList<AdminUser>>.NotServed(NoUsersEndpoint));

    public async Task<PlatformAnswer<IReadOnlyList<ChannelKey>>> ListChannelKeysAsync(CancellationToken ct = default) =>
        await Read(async () =>
        {
            var list = new List<ChannelKey>();

            // Every key is listed, revoked ones included. Filtering them out is left to the
            // caller.
            list.AddRange((await _client.ListKeysAsync().ConfigureAwait(false)).Select(k =>
                new ChannelKey(
                    k.Id, k.Customer, k.Products, k.Revoked, k.CreatedAt, k.CreatedBy, k.NotifyWebhook)));

            return PlatformAnswer<IReadOnlyList<ChannelKey>>.Ok(list);
        });

    public async Task<PlatformAnswer<IssuedKey>> MintChannelKeyAsync(
        string customer, IReadOnlyList<string> productIds, string? notifyWebhookUrl,
        CancellationToken ct = default) =>
        await Read(async () => Issued(await _client
            .MintKeyAsync(customer, productIds, notifyWebhookUrl)
            .ConfigureAwait(false)));

    public async Task<PlatformAnswer<IssuedKey>> RotateChannelKeyAsync(
        string keyId, CancellationToken ct = default) =>
        await Read(async () => Issued(await _client
            .RotateKeyAsync(keyId)
            .ConfigureAwait(false)));

    public async Task<PlatformAnswer<Done>> RevokeChannelKeyAsync(string keyId, CancellationToken ct = default) =>
        await Read(async () => Nothing(await _client.RevokeKeyAsync(keyId).ConfigureAwait(false)));

    public async Task<PlatformAnswer<Done>> SetChannelKeyWebhookAsync(
        string keyId, string? url, CancellationToken ct = default) =>
        await Read(async () => Nothing(await _client.SetKeyWebhookAsync(keyId, url).ConfigureAwait(false)));

    /// <summary>
    /// The environment id is ignored. This always refuses, whatever the environment.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<ServiceKey>>> ListServiceKeysAsync(
        string environmentId, CancellationToken ct = default) =>
        Task.FromResult(PlatformAnswer<IReadOnlyList<ServiceKey>>.NotServed(NoServiceKeysEndpoint));

    public async Task<PlatformAnswer<SecurityState>> ReadAsync(CancellationToken ct = default) =>
        await Read(async () => Written(
            await _client.GetConfigAsync().ConfigureAwait(false),
            c => new SecurityState(c.Enforcement, c.BootstrapAdminOid, c.ConfigVersion),
            "The platform returned no security configuration."));

    public async Task<PlatformAnswer<Done>> SetEnforcementAsync(bool on, CancellationToken ct = default) =>
        await Read(async () =>
        {
            // This is the same as deleting a team: success is assumed unless the client throws.
            await _client.SetEnforcementAsync(on).ConfigureAwait(false);
            return PlatformAnswer<Done>.Ok(new Done());
        });

    // The platform's Graph status, asked of the platform rather than reached from here.
    // ConsentUrl is the platform's to give.
    public async Task<PlatformAnswer<GraphConsent>> ReadGraphConsentAsync(CancellationToken ct = default) =>
        await Read(async () => Written(
            await _client.GetGraphStatusAsync().ConfigureAwait(false),
            g => new GraphConsent(g.Enabled, g.Granted, g.Detail, g.ConsentUrl),
            "The platform returned no Graph status."));

    // ---- mapping ----------------------------------------------------------

    // The platform's wire names for the module's environment types; a type without one
    // has no name.
    internal static string? PlatformType(EnvironmentType type) => type switch
    {
        EnvironmentType.Development => "Development",
        EnvironmentType.Staging => "Staging",
        EnvironmentType.Sandbox => "Sandbox",
        EnvironmentType.Production => "Production",
        _ => null
    };

    /// <summary>
    /// Anything the platform sends beyond the four known names becomes Unknown and never throws.
    /// The match is case-sensitive, so "production" maps to Unknown.
    /// </summary>
    internal static EnvironmentType TypeOf(string platformType) => platformType switch
    {
        "Development" => EnvironmentType.Development,
        "Staging" => EnvironmentType.Staging,
        "Sandbox" => EnvironmentType.Sandbox,
        "Production" => EnvironmentType.Production,
        _ => EnvironmentType.Unknown
    };

    // One place to change the casing.
    private static string Label(EnvironmentType type) => EnvironmentsService.Label(type);

    private static AdminEnvironment Map(EnvironmentSummary e) =>
        new(e.Id, e.Name, TypeOf(e.Type), e.CreatedAt,
            e.DataTier, e.Url, e.UrlIsDefault, e.UrlReason);

    private static AdminTeam Map(TeamView t) => new(t.Id, t.Name, t.BusinessUnitId, t.EntraGroupId);

    // The whole path as the platform gives it - never a hard-coded label.
    private static AdminBusinessUnit Map(BusinessUnitView b) =>
        new(b.Id, b.Name, b.ParentId, b.Path);

    /// <summary>
    /// The null-forgiving Role is only sound because every caller filters or checks Role first.
    /// ListAssignmentsAsync drops assignments without a role, and AssignAsync answers Incomplete
    /// for them. A new caller must do the same, or this throws.
    /// </summary>
    private static AdminAssignment Map(AssignmentView a) => new(
        a.Id, a.TeamId, a.EnvironmentId,
        new AdminRole(a.Role!.Kind, a.Role.Name, a.Role.AppId, a.Role.RoleId));

    // A returned value, mapped; or the given refusal when there is none.
    private static PlatformAnswer<TOut> Written<TIn, TOut>(
        TIn? value, Func<TIn, TOut> map, string refused) where TIn : class =>
        value is not null
            ? PlatformAnswer<TOut>.Ok(map(value))
            : PlatformAnswer<TOut>.Failed(refused);

    /// <summary>
    /// Both the key and its id must be present to count as issued. If either is missing, the
    /// platform's error text is used, or a generic refusal when there is none. A key that comes
    /// back without an id is never handed out.
    /// </summary>
    private static PlatformAnswer<IssuedKey> Issued((string?, string?, string?) minted) =>
        minted.Item1 is { } apiKey && minted.Item2 is { } keyId
            ? PlatformAnswer<IssuedKey>.Ok(new IssuedKey(apiKey, keyId))
            : PlatformAnswer<IssuedKey>.Failed(minted.Item3 ?? "The platform returned no key.");

    // The refusal is the platform's own reason, which reaches the administrator verbatim.
    private static PlatformAnswer<Done> Nothing(string? error) =>
        error is null ? PlatformAnswer<Done>.Ok(new Done()) : PlatformAnswer<Done>.Failed(error);

    // The named states a connection failure means: 'no answer', never an exception.
    internal static string NoAnswer(HttpRequestException error) => error.HttpRequestError switch
    {
        HttpRequestError.ConnectionError => "No answer: connection refused.",
        HttpRequestError.NameResolutionError => "No answer: address not found.",
        HttpRequestError.SecureConnectionError => "No answer: secure connection failed.",
        _ => "No answer.",
    };

    // Every live call speaks to the platform; a connection failure is a named,
    // descriptive answer. One place, so no call can let a HttpRequestException escape.
    private static async Task<PlatformAnswer<T>> Read<T>(
        Func<Task<PlatformAnswer<T>>> call)
    {
        // Only HttpRequestException becomes an answer. Any other exception still reaches the
        // caller, including a JSON parse failure from a body that isn't valid, and a cancellation.
        // Every live method below goes through this one wrapper.
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            // A failed connection is reported as unreachable, not as failed. The caller can then
            // tell "no answer at all" apart from "the platform answered no": a 401 or 403 is the
            // named refusal, as /me reports it.
            return error.StatusCode switch
            {
                HttpStatusCode.Unauthorized => PlatformAnswer<T>.SignedOut(NotSignedIn),
                HttpStatusCode.Forbidden => PlatformAnswer<T>.Refused(Refusal),
                _ => PlatformAnswer<T>.Unreachable(NoAnswer(error)),
            };
        }
    }
}
