using System.Net.Http.Json;
using Ixrito.Application.Relay;

namespace Ixrito.Platform.Client;

/// <summary>The world connection: the live hub's own environment list (the hub hosts the same endpoint — document A.1 —
/// so a Maker picking an install target sees whatever is real right now: the reference chain, a new ring the moment the
/// platform brings it online). The Maker's own credentials authenticate follow and find (one SVKEY per environment,
/// everywhere — A.3) and flow onto the relayed asset too; the source is the same out of reach as everywhere else.</summary>
public sealed class PlatformEnvironmentDirectory : IEnvironmentDirectory
{
	/// <summary>The platform endpoint (document A.1) — identical on every hub, by design.</summary>
	public const string Route = "install/environments";
	private HttpClient http;

	/// <summary>Wraps the client the connection mints (base address + the Maker's credential on every call).</summary>
	public PlatformEnvironmentDirectory(HttpClient http)
	{
		this.http = http;
	}

	/// <summary>Every environment the platform offers right now — in document order (the reference chain first); an
	/// unreachable platform throws, and the catalog routes treat that as "the source is unreachable".</summary>
	public async Task<IReadOnlyList<InstallEnvironment>> ListAsync(CancellationToken ct = default)
	{
		// Route has no leading slash, so it resolves relative to the base address, just as
		// MakerClient's paths do.
		using var res = await http.GetAsync(Route, ct);
		res.EnsureSuccessStatusCode();
		// A JSON null body is turned into HttpRequestException so it surfaces as unreachable, the
		// same as a transport failure.
		var rows = await res.Content.ReadFromJsonAsync<List<Row>>(ct)
			?? throw new HttpRequestException($"{Route} answered an empty body");
		// A single row missing any field throws for the whole list; nothing is skipped. The order
		// of the hub's rows is kept unchanged.
		return [.. rows.Select(static r => new InstallEnvironment(
			r.Id ?? throw Missing("id"), r.Name ?? throw Missing("name"), r.Type ?? throw Missing("type")))];
	}

	private static HttpRequestException Missing(string field) =>
		new($"{Route} returned an environment without '{field}'");

	/// <summary>
	/// The fields are nullable so that a missing field is reported by name rather than producing an
	/// environment holding nulls.
	/// </summary>
	private sealed record Row(string? Id, string? Name, string? Type);
}
