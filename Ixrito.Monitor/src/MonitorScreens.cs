using Ixrito.Monitor.Faults;
using Ixrito.Monitor.Overview;

namespace Ixrito.Monitor;

/// <summary>What the built pages are for, listed whole.
///
/// <para><see cref="AnyBuilt"/> and <see cref="RailDestinations"/> are everything the rest of the
/// app should rely on. Not every destination has a real page yet — <see cref="MonitorShell.Destinations"/>
/// is the whole rail; what is built is in <see cref="MonitorHostedModule.Pages"/>.</para></summary>
public static class MonitorScreens
{
	/// <summary>Whether this module has any built page.</summary>
	public static bool AnyBuilt => true;

	/// <summary>The rail destinations in order.</summary>
	public static IReadOnlyList<string> RailDestinations => MonitorShell.Destinations.All;
}
