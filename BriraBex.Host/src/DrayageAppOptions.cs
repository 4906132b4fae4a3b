namespace BriraBex.Application;

/// <summary>
/// What one launch of a BriraBex program was told on its command line: the profile folder it opens
/// and whether it may reach beyond this machine.
/// </summary>
/// <param name="Args">The process arguments, verbatim.</param>
/// <param name="DataDir">The profile folder: host-settings.json, signin.json, the install connection,
/// forms/.</param>
/// <param name="AllowRemote">Whether this launch may reach remote stores and names; null ⇒ only when the
/// profile is the conventional one, since <c>--data-dir</c> is the isolated launch.</param>
public sealed record DrayageAppOptions(IReadOnlyList<string> Args, string DataDir, bool? AllowRemote = null)
{
    /// <summary>The flag that names the profile folder.</summary>
    public const string DataDirFlag = "--data-dir";

    /// <summary>The flag that lets a <c>--data-dir</c> launch reach remote all the same.</summary>
    public const string AllowRemoteFlag = "--allow-remote";

    /// <summary>Whether this launch reaches remote: the conventional profile does, a chosen folder only
    /// with <c>--allow-remote</c>.</summary>
    public bool ReachesRemote => AllowRemote ?? true;

    /// <summary>The conventional profile folder of a program: <c>~/.ixrito/{profileDirectory}</c>.</summary>
    public static string ProfileFolder(string profileDirectory) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrito", profileDirectory);

    /// <summary>Options from the process command line; the flags themselves are checked by
    /// <see cref="LaunchProfile.FromCommandLine"/>.</summary>
    public static DrayageAppOptions FromCommandLine(IReadOnlyList<string> args, string profileDirectory)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentException.ThrowIfNullOrWhiteSpace(profileDirectory);
        var list = args.ToList();
        // Only the first "--data-dir" counts, and only with a value that is not itself a flag.
        var i = list.IndexOf(DataDirFlag);
        var dataDir = i >= 0 && i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(list[i + 1])
            : null;
        // Without a data dir AllowRemote stays null, so the conventional profile reaches remote; a chosen
        // folder needs an explicit "--allow-remote".
        return new DrayageAppOptions(list, dataDir ?? ProfileFolder(profileDirectory),
            dataDir is null ? null : list.Contains(AllowRemoteFlag));
    }
}
