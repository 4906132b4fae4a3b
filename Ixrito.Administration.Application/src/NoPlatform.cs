/*
 * Every method of the five ports goes through None<T>, so each answer is the same NotServed result
 * carrying NotConnected, whatever the arguments. Nothing is stored between calls, so the order of
 * calls does not matter, and arguments and cancellation tokens are never read. This means a token
 * that is already cancelled still gets a completed NotServed answer rather than a cancelled task.
 */
namespace Ixrito.Administration.Application;

/// <summary>
/// The five platform ports when the host has bound no platform: every call answers
/// "not connected" (<see cref="PlatformReach.NotServed"/>) and nothing is asked of anyone.
/// </summary>
public sealed class NoPlatform : IPlatformStatus, IEnvironmentAdmin, IAdminDirectory, IApiKeys, ISecurityAdmin
{
    /// <summary>What every answer says.</summary>
    public const string NotConnected = "Not connected: no platform is bound to this host.";

    /// <summary>No platform, so no address; the pages say "no platform bound".</summary>
    public string Address => null!;

    /// <summary>
    /// Task.FromResult hands back a task that has already completed, so callers that await it never
    /// wait and nothing is deferred to later. A new answer is built on each call, which fills in
    /// the generic PlatformAnswer&lt;T&gt; for the type each port expects.
    /// </summary>
    private static Task<PlatformAnswer<T>> None<T>() => Task.FromResult(PlatformAnswer<T>.NotServed(NotConnected));

    /// <summary>
    /// The account and edition reads give no SignedInAccount or AdministrationEdition, only the
    /// NotConnected text.
    /// </summary>
    public Task<PlatformAnswer<SignedInAccount>> ReadAccountAsync(CancellationToken ct = default) => None<SignedInAccount>();
    public Task<PlatformAnswer<AdministrationEdition>> ReadEditionAsync(CancellationToken ct = default) => None<AdministrationEdition>();

    /// <summary>
    /// The environment list is not an empty list; it is a NotServed answer, so an empty platform
    /// and an absent one can be told apart.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<AdminEnvironment>>> ListAsync(CancellationToken ct = default) => None<IReadOnlyList<AdminEnvironment>>();
    public Task<PlatformAnswer<AdminEnvironment>> CreateAsync(string name, EnvironmentType type, string? url = null, CancellationToken ct = default) => None<AdminEnvironment>();
    public Task<PlatformAnswer<AdminEnvironment>> SetUrlAsync(string environmentId, string url, CancellationToken ct = default) => None<AdminEnvironment>();
    /// <summary>
    /// PromoteAsync answers the same way whether dryRun is true or false; no outcome is ever
    /// previewed.
    /// </summary>
    public Task<PlatformAnswer<PromoteOutcome>> PromoteAsync(string appId, string toEnvironmentId, bool dryRun, CancellationToken ct = default) => None<PromoteOutcome>();

    /// <summary>
    /// Team, business-unit, assignment and user calls create, delete or list nothing.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<AdminTeam>>> ListTeamsAsync(CancellationToken ct = default) => None<IReadOnlyList<AdminTeam>>();
    public Task<PlatformAnswer<AdminTeam>> CreateTeamAsync(string name, string entraGroupId, string businessUnitId, CancellationToken ct = default) => None<AdminTeam>();
    public Task<PlatformAnswer<Done>> DeleteTeamAsync(string teamId, CancellationToken ct = default) => None<Done>();
    public Task<PlatformAnswer<IReadOnlyList<AdminBusinessUnit>>> ListBusinessUnitsAsync(CancellationToken ct = default) => None<IReadOnlyList<AdminBusinessUnit>>();
    public Task<PlatformAnswer<AdminBusinessUnit>> CreateBusinessUnitAsync(string name, string? parentId, CancellationToken ct = default) => None<AdminBusinessUnit>();
    /// <summary>
    /// The answer is the same whether environmentId is null or names an environment.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<AdminAssignment>>> ListAssignmentsAsync(string? environmentId, CancellationToken ct = default) => None<IReadOnlyList<AdminAssignment>>();
    public Task<PlatformAnswer<AdminAssignment>> AssignAsync(string teamId, string environmentId, AdminRole role, CancellationToken ct = default) => None<AdminAssignment>();
    public Task<PlatformAnswer<Done>> UnassignAsync(string assignmentId, CancellationToken ct = default) => None<Done>();
    public Task<PlatformAnswer<IReadOnlyList<AdminUser>>> ListUsersAsync(CancellationToken ct = default) => None<IReadOnlyList<AdminUser>>();

    /// <summary>
    /// No channel key is minted, rotated or revoked here, and no webhook URL is kept. The issue and
    /// rotate calls therefore never hand back an IssuedKey.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<ChannelKey>>> ListChannelKeysAsync(CancellationToken ct = default) => None<IReadOnlyList<ChannelKey>>();
    public Task<PlatformAnswer<IssuedKey>> MintChannelKeyAsync(string customer, IReadOnlyList<string> productIds, string? notifyWebhookUrl, CancellationToken ct = default) => None<IssuedKey>();
    public Task<PlatformAnswer<IssuedKey>> RotateChannelKeyAsync(string keyId, CancellationToken ct = default) => None<IssuedKey>();
    public Task<PlatformAnswer<Done>> RevokeChannelKeyAsync(string keyId, CancellationToken ct = default) => None<Done>();
    public Task<PlatformAnswer<Done>> SetChannelKeyWebhookAsync(string keyId, string? url, CancellationToken ct = default) => None<Done>();
    /// <summary>
    /// A service-key listing for any environmentId gets the same NotServed answer.
    /// </summary>
    public Task<PlatformAnswer<IReadOnlyList<ServiceKey>>> ListServiceKeysAsync(string environmentId, CancellationToken ct = default) => None<IReadOnlyList<ServiceKey>>();

    /// <summary>
    /// SetEnforcementAsync changes nothing for either value of on. ReadAsync and
    /// ReadGraphConsentAsync give back no state.
    /// </summary>
    public Task<PlatformAnswer<SecurityState>> ReadAsync(CancellationToken ct = default) => None<SecurityState>();
    public Task<PlatformAnswer<Done>> SetEnforcementAsync(bool on, CancellationToken ct = default) => None<Done>();
    public Task<PlatformAnswer<GraphConsent>> ReadGraphConsentAsync(CancellationToken ct = default) => None<GraphConsent>();
}
