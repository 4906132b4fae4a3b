using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex;

/// <summary>
/// The components one running copy of the app is hosting.
/// </summary>
public sealed record DrayageAppManifest(
    string Title,
    string ProfileDirectory,
    IReadOnlyList<ModuleComposition> Modules,
    IReadOnlyList<ModuleComposition>? Headless = null)
{
    /// <summary>
    /// Keys a module may never take — the host's own. A module called <c>settings</c> would map
    /// <c>settings/host.json</c> onto the host's own file, so both get that file and last write wins.
    /// A module called <c>home</c> would put the home store at <c>home/home.json</c>, a different
    /// file from the one the host keeps at the profile root, so the module would simply get an empty
    /// store while believing otherwise.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedKeys = ["home", "settings", "host"];

    /// <summary>
    /// Anything a consumer may say about itself, before the window exists to be told.
    /// </summary>
    public void Validate()
    {
        // Every check throws on its first failure, so a manifest with several faults reports only
        // the earliest.
        if (string.IsNullOrWhiteSpace(Title))
            throw new ArgumentException("a manifest needs a window title", nameof(Title));

        // The profile directory must be a single folder name, so separators and any other
        // character invalid in a file name are refused, as is a blank or whitespace-only value.
        if (string.IsNullOrWhiteSpace(ProfileDirectory) ||
            ProfileDirectory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{ProfileDirectory}' is not a profile directory name", nameof(ProfileDirectory));

        // Headless modules are checked alongside served ones. Storage files are named by key, so a
        // headless module reusing a served key would share that module's file. A null Headless
        // list counts as empty.
        var all = Modules.Concat(HeadlessModules).ToList();

        // Ordinal comparison treats keys differing only in case as distinct. Only the first
        // repeated key is reported, even if several repeat.
        var duplicate = all
            .GroupBy(module => module.Key, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicate is not null)
            throw new ArgumentException($"the manifest composes '{duplicate.Key}' twice", nameof(Modules));

        // Ordinal matching means only the exact lowercase reserved spellings are refused here.
        var reserved = all.FirstOrDefault(module => ReservedKeys.Contains(module.Key, StringComparer.Ordinal));

        if (reserved is not null)
            throw new ArgumentException(
                $"'{reserved.Key}' is the host's own key, not a module's", nameof(Modules));
    }

    /// <summary>
    /// Composed, but never served and never shown — a consumer like the cleanup that composes the
    /// miner just to create its stores, so composing stays the one place stores are made.
    /// </summary>
    public IReadOnlyList<ModuleComposition> HeadlessModules => Headless ?? [];
}

/// <summary>
/// One module's self-description: the key its storage file is named by, and the line that puts its
/// services into the host's container.
/// </summary>
public sealed record ModuleComposition(string Key, Action<IServiceCollection, CompositionContext> Register);

/// <summary>
/// What an app registers with the host container, and what its external dependencies point at.
/// Settings belong to this app and not to the host, because the host gives every hosted app its
/// own copy of the host and each keeps its own database — the two numbers in appsettings
/// belong together.
/// </summary>
public sealed record CompositionContext(DrayageAppOptions Options, IHostSettingsStore HostSettings,
    ProcessVariables? Variables = null)
{
    /// <summary>
    /// Where a module keeps its storage — arguments win, then the process's variables, then its own
    /// appsettings section, then an offline file in the profile directory.
    /// </summary>
    public StorageTarget StorageFor(string module) => DrayageStorage.For(module, Options);
}

/// <summary>
/// Which store a module gets: a ixrito connection, or an offline SQLite file in its profile
/// directory. A connection string and a separate database can ride together — same server,
/// other database — which ixrito's environment variables never could, since they carry one link.
/// </summary>
public sealed record StorageTarget(string Connection, string Database, bool Remote, string? OfflineReason);
