using Ixrito.Chat.Agents;

namespace Ixrito.Chat.Composition;

/// <summary>What a chat program's Program needs to know before it can open the window.</summary>
/// <param name="Args">the process arguments, verbatim.</param>
/// <param name="DataDir">the chat directory — note dir, identity, memory.</param>
/// <param name="AllowRemote">whether the probe may consider a host beyond loopback; null ⇒ only when the note dir is the conventional one, because a chosen note dir can hold hosts worth reading but not hosts of the agent's choosing.</param>
/// <param name="SparkBaseUrl">the spark-api's base URL for a host declared remote, e.g. <c>http://10.0.0.5:8601</c>. spark-api answers nothing at its root, so the probe targets <c>{base}/api/models</c> and the mode is inferred from its answer — a host and its port are the whole declaration, <c>"…/api/generate"</c> is a mistake. The raw-address list in <c>.spark-api-url</c> is the secondary source this overrides.</param>
/// <param name="AgentEndpoint">OpenAI-compatible <c>/v1</c> endpoint for the agent runtime — Spark API, Ollama, or any server exposing chat/completions.</param>
public sealed record ChatAppOptions(
	string[] Args,
	string? DataDir = null,
	bool? AllowRemote = null,
	string? SparkBaseUrl = null,
	ModelEndpoint? AgentEndpoint = null)
{
	/// <summary>Whether the probe may consider a host beyond loopback.</summary>
	public bool RemoteEnabled => AllowRemote ?? (DataDir is null);

	/// <summary>The chat directory.</summary>
	public static string ChatDirFor(string? dataDir) => dataDir
		?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrito", "chat");

	/// <summary>Options from the process command line.</summary>
	public static ChatAppOptions FromCommandLine(string[] args)
	{
		// Only the first "--data-dir" counts; a repeated flag is ignored, and a missing one gives
		// -1.
		var i = Array.IndexOf(args, "--data-dir");
		// The value is taken only when a following argument exists and does not start with "--".
		// For example, "--data-dir --allow-remote" yields null and falls back to the conventional
		// directory.
		var dataDir = i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;
		// Without a data dir, AllowRemote stays null, so RemoteEnabled is true. A chosen dir needs
		// an explicit "--allow-remote" to enable remote hosts.
		return new(args, DataDir: dataDir, AllowRemote: dataDir is null ? null : args.Contains("--allow-remote"));
	}
}
