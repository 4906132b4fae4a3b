using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrito.Data;

namespace Ixrito.Platform.Client;

/// <summary>The installed version of a product's content in one environment.</summary>
public sealed record InstalledVersionView(string Environment, int Version);

/// <summary>
/// One product's update story, aggregated on one platform call: the channel's
/// newest release, the version installed in each environment, and whether an
/// update is available.
/// </summary>
public sealed record ProductUpdateStatus(
    string ProductId, bool ChannelReachable, ChannelReleaseView? Latest,
    List<InstalledVersionView> Installed, bool UpdateAvailable);

/// <summary>One content update applied in one environment — the admin safety report.</summary>
public sealed record ProductUpdateResult(int Version, string Environment, SchemaPlanView Plan);

/// <summary>
/// A calling namespace's reply: the status, and the error text the Admin announces
/// and the logs attach when it is not a success.
/// </summary>
public record PlatformResponse(HttpStatusCode Status, string? Error)
{
	/// <summary>True on a 2xx reply.</summary>
	public bool IsSuccess => (int)Status is >= 200 and <= 299;

	/// <summary>
	/// The platform refused this product its key — revoked, or the owner changed. The environment
	/// supervisor announces this and stops trying: nothing it retries will succeed.
	/// </summary>
	public bool IsRefused => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

/// <summary>
/// A calling namespace's reply carrying one value, e.g. a freshly minted channel key —
/// Admin shows the Value, product code keeps it.
/// </summary>
public sealed record PlatformResponse<T>(HttpStatusCode Status, T? Value, string? Error)
	: PlatformResponse(Status, Error)
{
	/// <summary>
	/// Declaring Value by hand replaces the property the record would otherwise generate from its
	/// parameter, so this initializer is the only thing that copies the constructor argument in.
	/// Without it, Value stays default. Because it is init-only, a with expression can still
	/// replace it, and it keeps its place in equality and deconstruction.
	/// </summary>
	public T? Value { get; init; } = Value;
}

/// <summary>A channel key as the platform returned it: show Key to the admin once, keep it.</summary>
public sealed record MintedChannelKey(string Id, string Key);
