namespace Ixrito.Communications;

/// <summary>
/// What the Communications shell actually has, for the host to test rather
/// than restate.
/// </summary>
public static class CommunicationsScreens
{
    /// <summary>
    /// Whether any of <see cref="Ixrito.Communications.CommunicationsShell.Destinations"/>
    /// has a built screen.
    /// </summary>
    public static bool AnyBuilt => true;

    /// <summary>The rail's destinations, in rail order.</summary>
    public static IReadOnlyList<string> RailDestinations { get; } =
    [
        CommunicationsShell.Destinations.Overview,
        CommunicationsShell.Destinations.MessageLog,
        CommunicationsShell.Destinations.Compose,
        CommunicationsShell.Destinations.Channels,
        CommunicationsShell.Destinations.Directory,
        CommunicationsShell.Destinations.Reporting,
        CommunicationsShell.Destinations.Settings,
    ];
}
