namespace Ixrito.Monitor;

/// <summary>The Monitoring module's page: the glyph rail and a resizable content
/// area (<see cref="ModuleShell"/>). The rail is held compact below
/// <see cref="RailCompactBelow"/>. <see cref="Layout"/> arranges every mounted page
/// over the content area.</summary>
public sealed class MonitorShell : ModuleShell
{
	/// <summary>The width below which the rail is held compact.</summary>
	public const float RailCompactBelow = 900f;

	/// <inheritdoc />
	protected override float? RailForcedCompactBelow => RailCompactBelow;

	static NavigationView Rail() => new()
	{
		ShowModeToggle = true,
		DisplayMode = NavigationDisplayMode.Expanded,
		BottomItemCount = 1,
		Items =
		{
			new NavigationItem { Glyph = IconGlyph.AlertOctagon, Text = Destinations.Overview },
			new NavigationItem { Glyph = IconGlyph.AlertTriangle, Text = Destinations.Faults },
			new NavigationItem { Glyph = IconGlyph.Bell, Text = Destinations.Alerts },
			new NavigationItem { Glyph = IconGlyph.Settings, Text = Destinations.Settings },
		},
	};

	/// <summary>Non-null iff this shell was built by <see cref="ModuleShell.RailFromDocument"/>;
	/// the parameterless constructor below keeps the hard-coded rail
	/// (<see cref="Destinations"/>).</summary>
	public ShellDescription? Description { get; }

	/// <summary>
	/// With no description, the rail is the hard-coded one from Rail().
	/// </summary>
	public MonitorShell() : this(null) { }

	readonly Panel _content = new();

	/// <param name="description">When non-null, the rail is built from it
	/// instead of the hard-coded one.</param>
	public MonitorShell(ShellDescription? description)
		: base(description is null ? Rail() : RailFromDocument(description, NavigationDisplayMode.Expanded, true))
	{
		Description = description;

		Rows.Add(GridLength.Star(1));

		Add(Nav, 0, 0);
		Add(_content, 0, 1);
	}

	protected override void MountPage(UiElement page) => _content.Children.Add(page);
	protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

	public override void Layout()
	{
		base.Layout();

		// Every mounted page is given the whole content bounds once the base layout has placed it.
		foreach (var page in _content.Children) { page.Arrange(_content.Bounds); page.Layout(); }
	}

	/// <summary>The rail items in order.</summary>
	public static class Destinations
	{
		/// <summary>
		/// These strings are both the rail item text and the page dictionary keys. The hosted
		/// module matches selections on Text, so renaming one changes both.
		/// </summary>
		public const string Overview = "Overview";
		public const string Faults = "Faults";
		public const string Alerts = "Alerts";
		public const string Settings = "Settings";

		/// <summary>
		/// Keep this in the same order as the items in Rail(), since it is published as the rail
		/// order.
		/// </summary>
		public static IReadOnlyList<string> All { get; } = [Overview, Faults, Alerts, Settings];
	}
}
