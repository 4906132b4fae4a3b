using Ixrito.Persistence;
using BriraBex.Application;

namespace BriraBex;

/// <summary>
/// This host's launch contract: the shared flags, and the BriraBex-only <c>--connect</c>.
/// </summary>
public static class DrayageLaunch
{
    /// <summary>
    /// The flag that means "I am a connected user" and so opens the start flow on the sign-in step instead of
    /// on the install chooser.
    /// </summary>
    public const string ConnectFlag = "--connect";

    /// <summary>Whether the args name a connected start.</summary>
    public static bool Connect(IReadOnlyList<string> args)
        => args.Any(a => string.Equals(a, ConnectFlag, StringComparison.Ordinal));

    /// <summary>
    /// Parse this host's flags; refuses the shared <c>--db</c>, since this app's connection is the profile's.
    /// </summary>
    public static DrayageAppOptions Parse(IReadOnlyList<string> args, string profileDirectory)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Validate the profile vocabulary, but discard its output.
        LaunchProfile.FromCommandLine(args, HostFlags);
        // The check is an exact ordinal match on the bare "--db" token.
        if (args.Any(a => string.Equals(a, "--db", StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "'--db' is not a BriraBex flag: this app's connection is the profile's " +
                $"({DocumentConnection.SharedFile}). Remove it, or use '--data-dir <dir>' for an isolated launch.");
        }
        return DrayageAppOptions.FromCommandLine(args, profileDirectory);
    }

    /// <summary>The flags this host recognizes beyond the shared profile vocabulary.</summary>
    public static IReadOnlyList<string> HostFlags { get; } = [ConnectFlag];
}
