namespace Ixrito.Persistence;

/// <summary>How long the stores wait on the database before reporting it unreachable or slow.</summary>
public static class DocumentTimeouts
{
    /// <summary>How long a call waits for a reachable server.</summary>
    public static readonly TimeSpan ServerSelection = TimeSpan.FromSeconds(10);

    /// <summary>How long opening a connection may take.</summary>
    public static readonly TimeSpan Connect = TimeSpan.FromSeconds(10);

    /// <summary>The bound on one schema step (an index build) at start.</summary>
    public static TimeSpan Schema() => TimeSpan.FromMinutes(2);
}
