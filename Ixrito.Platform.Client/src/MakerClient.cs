using System.Net;
using System.Text.Json;
using System.Net.Http.Json;

namespace Ixrito.Platform.Client;

using Application;

/// <summary>The Maker's window onto the hub — and it IS a window: every answer here came back with the Maker's own
/// credentials, so it shows exactly what the Maker may see, nothing more. <c>null</c> out means "no". Throws are
/// "the call didn't happen" (unreachable, but no Maker to ask is treated as no Maker).</summary>
public sealed class MakerClient
{
	/// <summary>
	/// Only Platform is compared; Status is bound by the deserializer but never checked, so a hub
	/// reporting any status still counts as connected.
	/// </summary>
	private record HealthView(string Status, string Platform);
	private HttpClient http;

	/// <summary>Wraps the client the connection mints (base address + the Maker's credential on every call).</summary>
	public MakerClient(HttpClient http)
	{
		this.http = http;
	}

	/// <summary>A quick "can I reach it and does it belong to us" probe for the status bar — never throws on an
	/// unreachable or unexpected hub: the hub answering <c>/health</c> as Ixrito is all "connected" means.</summary>
	public async Task<bool> IsIxritoPlatformAsync(CancellationToken ct = default)
	{
		try
		{
			// A relative path with no leading slash, so it resolves under the base address's last
			// segment; a base address without a trailing slash would drop that segment.
			var health = await http.GetFromJsonAsync<HealthView>("health", ct);
			// A null body (the JSON literal null) reads as not Ixrito rather than throwing; the
			// comparison is case-sensitive, so "Ixrito" would fail.
			return health?.Platform == "ixrito";
		}
		catch (Exception _) when (_ is HttpRequestException or TaskCanceledException or JsonException)
		{
			// Only these three kinds are swallowed: a cancellation through ct also lands here and
			// reads as unreachable, while any other exception still propagates.
			return false;
		}
	}

	/// <summary>The full answer against <c>/me</c>: the status code is the pivot — <c>403</c> on credentials that
	/// authenticate but authorize nothing (a dead identity, a revoked grant) must be SAID, never turned into null
	/// (which would read as "the platform never answered", the wrong story).</summary>
	public async Task<PlatformResponse<MeView>> GetMeWithStatusAsync(CancellationToken ct = default) =>
		await PlatformAnswers.Read<MeView>(await http.GetAsync("me", ct), ct);

	/// <summary>What the credential authorizes against the hub's RBAC, flattened into the portable envelope — or null
	/// when there is no Maker (or the hub refuses the call). THE RBAC MIRROR: this answer decides, at design time,
	/// which designer tools a Maker may use (Application.Relay.MakerWorkflow); the hub decides identically at the
	/// PUBLISH boundary, so the mirror can only ever hide what would be refused anyway — it grants nothing.</summary>
	public async Task<MeView?> GetMeAsync(CancellationToken ct = default) => (await GetMeWithStatusAsync(ct)).Value;

	/// <summary>The environments the platform offers (any credential may read this); empty when the hub answers with no body.</summary>
	public async Task<IReadOnlyList<EnvironmentSummary>> ListEnvironmentsAsync(CancellationToken ct = default) =>
		await http.GetFromJsonAsync<List<EnvironmentSummary>>("environments", ct) ?? new();

	/// <summary>One application's own source files, plus the revision of the version it currently serves — or null.</summary>
	public async Task<AppView?> GetAppAsync(string appId, CancellationToken ct = default)
	{
		using var res = await http.GetAsync($"apps/{Uri.EscapeDataString(appId)}", ct);
		// Any non-success status, 404 and 403 alike, collapses to null here, unlike
		// GetMeWithStatusAsync, which keeps the status.
		return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<AppView>(ct) : null;
	}

	/// <summary>Creates a new application in an environment — the Manage privilege; returns the new application, or
	/// "why not" (a created application serves nothing until a version is published on top).</summary>
	public async Task<(CreatedAppView? App, string? Why)> CreateAppAsync(string name, string environmentId, CancellationToken ct = default)
	{
		using var res = await http.PostAsJsonAsync("apps", new { Name = name, EnvironmentId = environmentId }, ct);
		if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<CreatedAppView>(ct), null);
		return (null, await Refusal(res, ct));
	}

	/// <summary>The portable publish step: ships an application's COMPLETE source file tree (media included, embedded —
	/// base64 strings in the designer's files dictionary) to the platform for that application's environment, which
	/// packs the application's own assets content-addressed and publishes an immutable version (overwrite semantics;
	/// for each app at its environment, <c>{current}/apps/{appId}/</c> serves exactly that version's files). Needs the
	/// publish privilege on that environment AND create rights over the one asset kind per file type the tree actually
	/// uses. Returns the new version's name, or "why not".</summary>
	public async Task<(PublishedVersionView? Version, string? Why)> PublishVersionAsync(
		string appId, IReadOnlyDictionary<string, string> files, CancellationToken ct = default)
	{
		using var res = await http.PostAsJsonAsync($"apps/{Uri.EscapeDataString(appId)}/versions", new { Files = files }, ct);
		if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<PublishedVersionView>(ct), null);
		return (null, await Refusal(res, ct));
	}

	/// <summary>The improvement loop, first half: exports an application's source tree from the designer to the hub as a
	/// portable changeset — the un-evolved prototype (remote identities become references, purely local ones are
	/// carried inline), written to the hub's inspection directory (the hub's encoding treatment, not the designer's:
	/// HTML-escaped, canonical). Needs the Publish privilege on the app's environment. Returns a summary, or "why not".</summary>
	public async Task<(string? Summary, string? Why)> ExportChangesetAsync(
		string appId, string name, IReadOnlyDictionary<string, string> files, CancellationToken ct = default)
	{
		using var res = await http.PostAsJsonAsync(
			$"apps/{Uri.EscapeDataString(appId)}/changesets", new { Name = name, Files = files }, ct);
		if (!res.IsSuccessStatusCode) return (null, await Refusal(res, ct));
		// The null-forgiving operator assumes a success always carries a body; a literal null body
		// would throw a NullReferenceException on the next line.
		ExportedChangesetView r = (await res.Content.ReadFromJsonAsync<ExportedChangesetView>(ct))!;
		// For example, Files 3 and Removed 0 gives "3 file(s)", while Files 3 and Removed 2 gives
		// "3 file(s), 2 removal(s)".
		return ($"{r.Files} file(s){(r.Removed > 0 ? $", {r.Removed} removal(s)" : "")}", null);
	}
	private sealed record ExportedChangesetView(string Id, string Name, int Files, int Removed);

	/// <summary>Addresses every call of this Maker to the named WORKSPACE instead of the platform's default — the
	/// isolation the whole "my work apart from the system" promise rests on (its own head, apps, solutions). Changing
	/// it swaps the Maker wholesale: nothing of the previous workspace carries across (a ixrito Maker always asks
	/// for one — pass the default's slug to stay on it).</summary>
	public void UseWorkspace(string slug)
	{
		// Remove first because Add appends a second value when the header already exists; an empty
		// or null slug therefore leaves no header at all.
		http.DefaultRequestHeaders.Remove("X-Ixrito-Workspace");
		// This mutates the shared HttpClient's default headers, so every other wrapper built on
		// the same client switches workspace too.
		if (!string.IsNullOrEmpty(slug)) http.DefaultRequestHeaders.Add("X-Ixrito-Workspace", slug);
	}

	/// <summary>The workspaces the signed-in Maker has nomination for — a status read (own, never declared).</summary>
	public async Task<IReadOnlyList<WorkspaceView>> ListWorkspacesAsync(CancellationToken ct = default) =>
		await http.GetFromJsonAsync<List<WorkspaceView>>("workspaces", ct) ?? new();

	/// <summary>Runs a refused call's body through the <c>{error}</c> promise the hub commits to: returns the platform's
	/// own sentence (the Workspaces-policy refusal names the settings and their writers, verbatim) or, failing that,
	/// the status code — and never throws on a body that isn't valid JSON.</summary>
	private static async Task<string?> Refusal(HttpResponseMessage res, CancellationToken ct)
	{
		string text = await res.Content.ReadAsStringAsync(ct);
		try
		{
			// A valid JSON root that is not an object (an array or a string) makes TryGetProperty
			// throw InvalidOperationException, which this catch does not cover. The parsed
			// document is never disposed.
			if (JsonDocument.Parse(text).RootElement.TryGetProperty("error", out var error)
				&& error.GetString() is { Length: > 0 } why)
				return why;
		}
		catch (JsonException) { /* not the promise's shape — the status speaks */ }
		// The 403 sentence names Publish even when CreateSolutionAsync or PutSolutionFileAsync are
		// the callers.
		return res.StatusCode == HttpStatusCode.Forbidden
			? "The platform refused: you don't hold the Publish privilege in this environment."
			: $"The platform refused ({(int)res.StatusCode}).";
	}

	/// <summary>The signed-in Maker's own preferences (portable — the same values answer through a native Maker on
	/// another OS); empty when the hub answers with no body.</summary>
	public async Task<MakerPreferencesView> GetPreferencesAsync(CancellationToken ct = default) =>
		await http.GetFromJsonAsync<MakerPreferencesView>("me/preferences", ct) ?? new(null, new List<string>());

	/// <summary>Stores the signed-in Maker's own preferences on the hub — nuance, not grant: the hub filters the
	/// Workspaces vector to the platform's contract before storing, which the caller can check the same way
	/// (<see cref="Workspaces.UserPreferences.Normalized"/>) before sending.</summary>
	public async Task SetPreferencesAsync(MakerPreferencesView prefs, CancellationToken ct = default) =>
		(await http.PutAsJsonAsync("me/preferences", prefs, ct)).EnsureSuccessStatusCode();

	/// <summary>Creates a workspace — and makes the creator its admin (zero-config). A refusal comes back as the
	/// hub's raw answer text, or the status code when the body is empty.</summary>
	public async Task<(WorkspaceView? Workspace, string? Why)> CreateWorkspaceAsync(string name, CancellationToken ct = default)
	{
		// This deliberately skips Refusal: the raw body, JSON included, becomes the reason, and an
		// empty body falls back to the enum name, such as "Conflict", rather than the number.
		using var res = await http.PostAsJsonAsync("workspaces", new { Name = name }, ct);
		if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<WorkspaceView>(ct), null);
		string text = await res.Content.ReadAsStringAsync(ct);
		return (null, text.Length > 0 ? text : res.StatusCode.ToString());
	}

	/// <summary>The platform's durable solutions — WHOLE or superpositioned (every version has a whole-tree flattening).</summary>
	public async Task<IReadOnlyList<PlatformSolutionView>> ListSolutionsAsync(CancellationToken ct = default) =>
		await http.GetFromJsonAsync<List<PlatformSolutionView>>("solutions", ct) ?? new();

	/// <summary>Creates a platform-hosted solution — a workspace of files at the hub.</summary>
	public async Task<(PlatformSolutionView? Solution, string? Why)> CreateSolutionAsync(string name, CancellationToken ct = default)
	{
		using var res = await http.PostAsJsonAsync("solutions", new { Name = name }, ct);
		if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<PlatformSolutionView>(ct), null);
		return (null, await Refusal(res, ct));
	}

	/// <summary>The files of one platform solution (path, content, revision).</summary>
	public async Task<IReadOnlyList<SolutionFileView>> GetSolutionFilesAsync(string solutionId, CancellationToken ct = default) =>
		await http.GetFromJsonAsync<List<SolutionFileView>>($"solutions/{Uri.EscapeDataString(solutionId)}/files", ct) ?? new();

	/// <summary>Writes one file, optimistically guarded by the revision it was read at — the hub refuses (returns null
	/// with "why") when someone else wrote since, so concurrent edits never silently overwrite.</summary>
	public async Task<(SolutionFileView? File, string? Why)> PutSolutionFileAsync(
		string solutionId, string path, string content, int? baseRev, CancellationToken ct = default)
	{
		// Only the leading slash is trimmed and each segment is escaped, so "/a/b c.txt" goes out
		// as files/a/b%20c.txt, and its inner slashes stay separate URL segments.
		using var res = await http.PutAsJsonAsync(
			$"solutions/{Uri.EscapeDataString(solutionId)}/files/{string.Join("/", path.TrimStart('/').Split('/').Select(s => Uri.EscapeDataString(s)))}",
			new { Content = content, BaseRev = baseRev }, ct);
		if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<SolutionFileView>(ct), null);
		return (null, await Refusal(res, ct));
	}
}
