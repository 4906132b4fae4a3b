using Ixrito.Chat.Application;

namespace BriraBex;

/// <summary>
/// The two hosted applications' startup descriptions: the same
/// installation composes differently for its two audiences.
/// </summary>
public static class DrayageApps
{
    /// <summary>The administration host's caption.</summary>
    public const string AdminTitle = "BriraBex Admin";

    /// <summary>
    /// The user host.
    /// </summary>
    public static DrayageAppManifest User { get; } = new(
        Title: "BriraBex",
        ProfileDirectory: "drayage",
        Modules: [DrayageModules.Drayage, DrayageModules.Accounting, DrayageModules.Chat],
        Headless: [HeadlessModules.Communications, HeadlessModules.MonitorStorage]);

    /// <summary>
    /// The administration host: its module set, its home folder,
    /// the shared data-factory content, and nothing of
    /// the user host's.
    /// </summary>
    public static DrayageAppManifest Admin { get; } = new(
        Title: AdminTitle,
        ProfileDirectory: "drayage-admin",
        Modules:
        [
            DrayageModules.Administration,
            DrayageModules.DataFactory,
            DrayageModules.Monitor,
            DrayageModules.Communications,
            // The administration host also registers the chat assistant.
            DrayageModules.Chat,
        ]);
}
