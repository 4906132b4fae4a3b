/*
 * Builds the drayage module shell: a navigation rail beside a single content panel, in one
 * star-sized row. Without a shell document the rail is assembled in code, a "New booking" row
 * first and then the CodeRail rows; with one, the base class builds it from the document. Both the
 * action row and a rail action named newBooking raise NewBookingInvoked. Pages mount into and
 * unmount from the content panel, and Layout arranges each of its children to the panel's bounds
 * after the base layout has run.
 */
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The drayage shell: <see cref="ModuleShell"/>'s template with a grouped
/// rail. Content mounts in a single page slot.
/// </summary>
public sealed class DrayageShell : ModuleShell
{
    /// <summary>The one shell action: a new booking.</summary>
    public const string NewBookingAction = "newBooking";

    /// <summary>Below this width the rail is forced compact.</summary>
    public const float RailCompactBelow = 900f;

    /// <summary>Destination names used by hosts and tests.</summary>
    public static class Destinations
    {
        public const string Home = "Home";
        public const string Dispatch = "Dispatch";
        public const string Appointments = "Appointments";
        public const string Yard = "Yard";
        public const string Quotes = "Quotes";
        public const string Bookings = "Bookings";
        public const string Orders = "Orders";
        public const string Billing = "Billing";
        public const string Containers = "Containers";
        public const string Equipment = "Equipment";
        public const string ServiceArea = "Service area";
        public const string Lanes = "Lanes";
        public const string Rates = "Rates";
        public const string Zones = "Zones";
        public const string Cities = "Cities";
        public const string ShippingLines = "Shipping lines";
        public const string Terminals = "Terminals";
        public const string Ports = "Ports";
        public const string Organizations = "Organizations";
        public const string Contacts = "Contacts";
        public const string Drivers = "Drivers";
        public const string Settings = "Settings";

        /// <summary>
        /// All 22 destinations in rail order; they match the CodeRail texts one for one, so
        /// renaming a rail row means changing it here too.
        /// </summary>
        public static IReadOnlyList<string> All { get; } =
        [
            Home, Dispatch, Appointments, Yard, Quotes, Bookings, Orders, Billing, Containers,
            Equipment, ServiceArea, Lanes, Rates, Zones, Cities, ShippingLines, Terminals, Ports,
            Organizations, Contacts, Drivers, Settings,
        ];

        /// <summary>
        /// A subset of All, 13 entries, leaving out the operational pages, Billing, Equipment,
        /// Service area, Cities and Settings.
        /// </summary>
        public static IReadOnlyList<string> Entities { get; } =
        [
            Quotes, Bookings, Orders, Containers, Lanes, Rates, Zones,
            ShippingLines, Terminals, Ports, Organizations, Contacts, Drivers,
        ];
    }

    private static NavigationView Rail()
    {
        var rail = new NavigationView
        {
            ShowModeToggle = true, DisplayMode = NavigationDisplayMode.Compact, BottomItemCount = 1,
        };
        // Added before the CodeRail rows and with no group, so in the code rail New booking sits
        // at index 0, the index the constructor gives ActionRowIndex.
        rail.Items.Add(new NavigationItem { Glyph = GlyphFor("add"), Text = "New booking" });
        foreach (var (glyph, text, group) in CodeRail)
            rail.Items.Add(new NavigationItem { Glyph = GlyphFor(glyph), Text = text, Group = group });
        return rail;
    }

    /// <summary>Code-assembled rail rows, used when no shell document is given.</summary>
    private static readonly (string Glyph, string Text, string? Group)[] CodeRail =
    [
        ("cottage", "Home", "Today"),
        ("alt_route", "Dispatch", "Today"),
        ("schedule", "Appointments", "Today"),
        ("grid_view", "Yard", "Today"),
        ("description", "Quotes", "Commercial"),
        ("folder_special", "Bookings", "Commercial"),
        ("conveyor_belt", "Orders", "Commercial"),
        ("output", "Billing", "Commercial"),
        ("token", "Containers", "Equipment"),
        ("build", "Equipment", "Equipment"),
        ("map", "Service area", "Network"),
        ("call_split", "Lanes", "Network"),
        ("123", "Rates", "Network"),
        ("polyline", "Zones", "Network"),
        ("location_city", "Cities", "Network"),
        ("cloud", "Shipping lines", "Network"),
        ("crop_landscape", "Terminals", "Network"),
        ("south", "Ports", "Network"),
        ("person", "Organizations", "Parties"),
        ("how_to_reg", "Contacts", "Parties"),
        ("login", "Drivers", "Parties"),
        ("settings", "Settings", null), // ungrouped
    ];

    /// <summary>
    /// Rail group names — the <see cref="NavigationItem.Group"/> strings, spelled
    /// once.
    /// </summary>
    public static class Groups
    {
        /// <summary>
        /// These match the group strings in CodeRail, but CodeRail spells them as literals, so
        /// editing a constant here does not regroup the rail.
        /// </summary>
        public const string Today = "Today";
        public const string Commercial = "Commercial";
        public const string Equipment = "Equipment";
        public const string Network = "Network";
        public const string Parties = "Parties";
    }

    /// <summary>
    /// With no document the rail comes from Rail() and the action row index is 0.
    /// </summary>
    public DrayageShell() : this(null) { }

    public DrayageShell(ShellDescription? description)
        : base(description is null
            ? Rail()
            : RailFromDocument(description, NavigationDisplayMode.Compact, showModeToggle: true))
    {
        Description = description;
        // Only the code rail has New booking at a known position; with a document the index is -1.
        ActionRowIndex = description is null ? 0 : -1;
        // Without a document there are no lead rows and LeadActionNames is empty.
        LeadRowCount = description?.Lead.Count ?? 0;
        List<string> leadNames = new();
        leadNames.AddRange((description?.Lead ?? Array.Empty<ShellHeaderAction>()).Select(a => a.Name));
        LeadActionNames = [.. leadNames];
        ActionRowInvoked += () => NewBookingInvoked?.Invoke();
        // The name must match newBooking exactly; the comparison is ordinal, so case differs and
        // no event fires.
        RailAction += name => { if (string.Equals(name, NewBookingAction, StringComparison.Ordinal)) NewBookingInvoked?.Invoke(); };
        // A single row sized Star(1) fills the height; the rail takes column 0 and the content
        // panel column 1.
        Rows.Add(GridLength.Star(1f));
        Add(Nav, 0, 0, 1, 1);
        Add(_content, 0, 1, 1, 1);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so _content already exists when it is
    /// added to the grid and when pages mount.
    /// </summary>
    private readonly Panel _content = new();

    /// <summary>The shell document this shell was built from, if any.</summary>
    public ShellDescription? Description { get; }

    /// <summary>Raised when a new booking is asked for, from the action row or the rail's <see cref="NewBookingAction"/>.</summary>
    public event Action? NewBookingInvoked;

    protected override float? RailForcedCompactBelow => RailCompactBelow;

    /// <summary>
    /// Pages are simply appended to the panel; nothing here removes an earlier page first, so
    /// unmounting is left to the base class's calls to UnmountPage.
    /// </summary>
    protected override void MountPage(UiElement page) => _content.Children.Add(page);
    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    public override void Layout()
    {
        base.Layout();
        // Children are arranged to the panel's bounds once the base layout has placed it.
        foreach (var child in _content.Children) { child.Arrange(_content.Bounds); child.Layout(); }
    }
}
