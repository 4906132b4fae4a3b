using System.Net.Http.Json;

namespace Ixrito.Platform.Client;

/// <summary>The read-out that keeps a refusal's STATUS: the hub's whole truth — a <c>403</c> (the point of it) and the
/// one honest null (nothing there, never an error) — must never collapse into the same nothing the platform is
/// expected to fall back from; that fallback is for <i>ambient</i> reachability ("the platform never answered"),
/// exactly what an explicit answer of any status is not.</summary>
internal static class PlatformAnswers
{
	/// <summary>Whatever body came back, together with the status and, on a refusal, the raw text of the answer as
	/// <c>Why</c>. <c>Value</c> is the parsed body when the status was a success, and default otherwise.</summary>
	public static async Task<PlatformResponse<T>> Read<T>(HttpResponseMessage res, CancellationToken ct)
	{
		// Disposal is owned here, so callers must not reuse res; the body is read before disposal
		// on both branches.
		using (res)
			if (res.IsSuccessStatusCode)
				return new PlatformResponse<T>(res.StatusCode, await res.Content.ReadFromJsonAsync<T>(ct), null);
			else
				return new PlatformResponse<T>(res.StatusCode, default, await res.Content.ReadAsStringAsync(ct));
	}

	/// <summary>A call whose success carries no envelope (a 204): the status and the refusal's words, when there are
	/// any. Same <c>Why</c> contract as <see cref="Read{T}"/>'s.</summary>
	public static async Task<PlatformResponse> Read(HttpResponseMessage res, CancellationToken ct)
	{
		// On success the body is never read, so any content a 2xx returns besides a 204 is
		// discarded.
		using (res)
			return new PlatformResponse(res.StatusCode, res.IsSuccessStatusCode ? null : await res.Content.ReadAsStringAsync(ct));
	}
}
