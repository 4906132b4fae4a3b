/*
 * Builds a five-line plain-text diagnostics summary from caller-supplied values, with no lookups
 * of its own.
 */
namespace Ixrito.Chat.Application;

public static class DiagnosticsReport
{
    /// <summary>
    /// Prints nowUtc as given and appends "Z" without converting it, so the caller must pass a UTC
    /// time; lines are joined with "\n" only.
    /// </summary>
    public static string Compose(
        string versionLine,
        string storageMode,
        int sessions,
        int agents,
        int projects,
        string dataDir,
        DateTime nowUtc)
        => $"Ixrito Chat diagnostics — {nowUtc:yyyy-MM-dd HH:mm:ss}Z\n" +
           $"{versionLine}\n" +
           $"Storage: {storageMode}\n" +
           $"Sessions: {sessions} · Agents: {agents} · Projects: {projects}\n" +
           $"Data folder: {dataDir}";
}
