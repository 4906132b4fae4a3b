namespace Ixrito.Communications;

/// <summary>
/// The outer room: the app's two-level navigation — side rail, page below.
///
/// The rail comes from the module's shell description when one is given,
/// and from the hand-written list of seven destinations otherwise.
/// </summary>
public sealed class CommunicationsShell : ModuleShell
{
    /// <summary>The window width the rail collapses at. Below it the rail
    /// is icons only.</summary>
    public const float RailCompactBelow = 900f;

    /// <summary>
    /// Forces the rail to compact below the same width as the constant above.
    /// </summary>
    protected override float? RailForcedCompactBelow => RailCompactBelow;

    /// <summary>
    /// The hand-written fallback rail. Its order must match Destinations.All and
    /// CommunicationsScreens.RailDestinations.
    /// </summary>
    private static NavigationView Rail() => new()
    {
        ShowModeToggle = true,
        DisplayMode = NavigationDisplayMode.Compact,
        BottomItemCount = 1,
        Items =
        {
            new() { Glyph = IconGlyph.Dashboard, Text = Destinations.Overview },
            new() { Glyph = IconGlyph.Mail, Text = Destinations.MessageLog },
            new() { Glyph = IconGlyph.Send, Text = Destinations.Compose },
            new() { Glyph = IconGlyph.Link, Text = Destinations.Channels },
            new() { Glyph = IconGlyph.People, Text = Destinations.Directory },
            new() { Glyph = IconGlyph.Download, Text = Destinations.Reporting },
            new() { Glyph = IconGlyph.Settings, Text = Destinations.Settings },
        },
    };

    /// <summary>The shell description the rail was built from, if any.</summary>
    public ShellDescription? Description { get; }

    /// <summary>
    /// A shell with the hand-written rail.
    /// </summary>
    public CommunicationsShell() : this(null) { }

    /// <summary>
    /// A shell whose rail comes from the module's shell description.
    /// </summary>
    public CommunicationsShell(ShellDescription? description)
        : base(description is null
            ? Rail()
            : RailFromDocument(
                description,
                NavigationDisplayMode.Compact,
                true))
    {
        Description = description;
        // The single star row lets the rail and the page share the full height, in columns 0 and
        // 1.
        Rows.Add(GridLength.Star());
        Add(Nav, 0, 0, 1, 1);
        Add(_content, 0, 1, 1, 1);
    }

    /// <summary>The page area below the rail.</summary>
    private readonly Panel _content = new();

    protected override void MountPage(UiElement page) => _content.Children.Add(page);
    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    public override void Layout()
    {
        base.Layout();
        // Every mounted page fills the whole content area, and children are arranged after the
        // base layout has placed it.
        foreach (var child in _content.Children)
        {
            child.Arrange(_content.Bounds);
            child.Layout();
        }
    }

    /// <summary>
    /// Names the shell's destinations are selected and routed by.
    /// </summary>
    public static class Destinations
    {
        public const string Overview = "Overview";
        public const string MessageLog = "Message log";
        public const string Compose = "Compose";
        public const string Channels = "Channels";
        public const string Directory = "Directory";
        public const string Reporting = "Reporting";
        public const string Settings = "Settings";

        /// <summary>The rail's order.</summary>
        public static IReadOnlyList<string> All { get; } =
            [Overview, MessageLog, Compose, Channels, Directory, Reporting, Settings];
    }
}
