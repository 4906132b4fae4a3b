namespace Ixrito.Persistence;

/// <summary>
/// Retention windows for documents the system grows, read from the environment.
/// </summary>
public static class DocumentRetention
{
    public const string MonitorFaultsEnvVar = "IXRITO_MONITOR_FAULT_TTL_DAYS";
    public const string CommunicationsMessagesEnvVar = "IXRITO_COMMUNICATIONS_MESSAGE_TTL_DAYS";

    /// <summary>
    /// A retention window in days from an env var, or null when it is unset, not a number, or not
    /// positive (the documents are then kept).
    /// </summary>
    public static TimeSpan? FromEnvironment(string envVar) =>
        int.TryParse(Environment.GetEnvironmentVariable(envVar), out var days) && days > 0
            ? TimeSpan.FromDays(days)
            : null;
}
