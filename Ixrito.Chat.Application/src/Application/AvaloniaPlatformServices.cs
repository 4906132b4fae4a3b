using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>One probe of a runner: the models it answers for and the concurrency it advertises.</summary>
public interface IRunnerProbe
{
    /// <summary>
    /// A null result means the probe got no description, as opposed to a runner that reports zero
    /// models.
    /// </summary>
    Task<(IReadOnlyList<string> Models, int Capacity)?> DescribeAsync(
        RunnerData runner, CancellationToken ct);
}

/// <summary>
/// What actually moves a run, once the due-check has decided a schedule is due.
/// It returns the run id, not a verdict, because the verdict arrives later through the
/// same synced row everything else reads - waiting here would hold a UI thread on a
/// request an unattended runner is free to take an hour over.
/// </summary>
public interface IRunLauncher
{
    /// <summary>
    /// Returns as soon as the run is started; callers must not treat a returned id as success.
    /// </summary>
    Task<string> StartAsync(ChatScheduleData schedule, CancellationToken ct);
}

/// <summary>
/// Whatever the running model tools are taken from at this moment. Asking for the list
/// rather than capturing it lets a caller notice a changed set of tools.
/// </summary>
public interface IAgentToolCatalog
{
    /// <summary>
    /// Read again on each access, so callers should not cache the list between uses.
    /// </summary>
    IReadOnlyList<ChatToolGrant> ContributedGrants { get; }
    IReadOnlyList<ChatToolModule> Modules { get; }
}

/// <summary>Drives the local model server with one verb, reporting each line of its output.</summary>
public interface IModelServerControl
{
    /// <summary>
    /// Returns the process exit code; each output line goes to onOutputLine when it is not null.
    /// </summary>
    Task<int> RunAsync(string verb, Action<string>? onOutputLine, CancellationToken ct);
}

/// <summary>
/// Hands a target, such as a file or an address, to the operating system to open.
/// </summary>
public interface IExternalLauncher
{
    /// <summary>
    /// Returns nothing, so the caller cannot tell whether the target actually opened.
    /// </summary>
    void Open(string target);
}

/// <summary>
/// Keeps the local store and the spark's remote store in step.
/// </summary>
public interface ISparkSync
{
    /// <summary>Reconciles every project and session with the remote.</summary>
    Task SyncAsync(CancellationToken ct);
    /// <summary>Removes one agent from the remote.</summary>
    Task DeleteAgentRemoteAsync(string agentId, CancellationToken ct);
    /// <summary>Writes one session to the remote now.</summary>
    Task SaveSessionRemoteAsync(ChatSessionData session, CancellationToken ct);
    /// <summary>Removes one session from the remote now.</summary>
    Task DeleteSessionRemoteAsync(string sessionId, CancellationToken ct);
    /// <summary>Removes a project and all its sessions from the remote now.</summary>
    Task DeleteProjectRemoteAsync(string projectId, CancellationToken ct);
}

/// <summary>
/// Turns one captured recording into text. Given the whole clip rather than a stream,
/// because every engine this has to sit in front of demands an entire file of audio
/// before it says anything - faster-whisper's documented API is file paths
/// (<c>transcribe(audio: str | BinaryIO...)</c>) with no streaming surface at all - so
/// offering one here would imply latency that is not there.
/// </summary>
public interface ISpeechTranscriber
{
    /// <summary>
    /// The whole clip is sent as one file, so no text arrives before the recording has ended.
    /// </summary>
    Task<string> TranscribeAsync(AudioClip clip, CancellationToken ct);
}

/// <summary>Probes the configured Npgsql connection and reports a real connection or an actionable failure.</summary>

public interface IStorageProbe
{
    /// <summary>
    /// A null connection string is allowed, so a probe can run before anything is configured.
    /// </summary>
    Task<StorageProbeResult> ProbeAsync(string? connectionString, CancellationToken ct);
}
