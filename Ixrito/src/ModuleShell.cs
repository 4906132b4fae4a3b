using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The navigation skeleton every module ships: a NavigationView rail in column 0 beside a grid-owned content region in column 1, with the selected destination's page mounted into that column. Subclasses supply the mount policy and the lead action rows; picking a lead or action row raises an event and restores the last destination. The shell publishes its width to a mounted ICollapseAware page.
/// </summary>
public abstract class ModuleShell : Grid
{
	/// <summary>Column 0 hosts the NavigationView rail.</summary>
	protected const int RailColumn = 0;
	/// <summary>Column 1 is the grid-owned content region the current page mounts into.</summary>
	protected const int ContentColumn = 1;
	private UiElement? _currentPage;
	private bool _expandedByChoice;

	/// <summary>The rail, typically built by RailFromDocument.</summary>
	public NavigationView Nav { get; }

	/// <summary>Builds the rail from the document's entries, in rail order: lead action rows, sections with their groups, then the pinned bottom rows. ShowModeToggle defaults true for module shells; a host may disable it for fixed-mode rails, where the affordance would be a dead control.</summary>
	public static NavigationView RailFromDocument(ShellDescription description, NavigationDisplayMode mode = NavigationDisplayMode.Compact, bool showModeToggle = true)
	{
		ArgumentNullException.ThrowIfNull(description);
		var nav = new NavigationView { ShowModeToggle = showModeToggle, DisplayMode = mode };
		foreach (var action in description.Lead)
			nav.Items.Add(new NavigationItem { Glyph = GlyphFor(action.Glyph), Text = action.Label });
		foreach (var entry in description.Sections)
			nav.Items.Add(new NavigationItem { Glyph = GlyphFor(entry.Glyph), Text = entry.Text, Group = entry.Group });
		foreach (var entry in description.Bottom)
			nav.Items.Add(new NavigationItem { Glyph = GlyphFor(entry.Glyph), Text = entry.Text });
		nav.BottomItemCount = description.Bottom.Count;
		return nav;
	}

	/// <summary>The document persists glyphs as names; translation rides the owned vocabulary table (unknown names degrade to None).</summary>
	public static IconGlyph GlyphFor(string name) => IconGlyphNames.TryParse(name, out var glyph) ? glyph : IconGlyph.None;

	/// <summary>The page currently mounted in the content column (null before the first ShowPage).</summary>
	public UiElement? CurrentPage => _currentPage;

	/// <summary>
	/// Starts at 1, which assumes row 1 is a destination; lead and action picks return here, or lead
	/// picks to the first row below the lead rows when row 1 is one, until a destination is chosen.
	/// </summary>
	private int _lastDestination = 1;

	/// <summary>The rail row whose pick raises <see cref="ActionRowInvoked"/>; -1 when there is none.</summary>
	protected int ActionRowIndex { get; init; } = -1;

	/// <summary>The names of the lead action rows, in rail order.</summary>
	protected IReadOnlyList<string> LeadActionNames { get; init; } = Array.Empty<string>();

	protected ModuleShell(NavigationView nav)
	{
		Nav = nav;
		ColumnSpacing = 0;
		RowSpacing = 0;
		Columns.Add(GridLength.Pixels(Nav.PreferredWidth));
		Columns.Add(GridLength.Star(1));
		// A display-mode change resizes the rail column.
		Nav.DisplayModeChanged += _ => { Layout(); };
		Nav.SelectionChanged += OnRailSelectionChanged;
	}

	/// <summary>How many lead action rows head the rail; every row below them is a destination.</summary>
	protected int LeadRowCount { get; init; }

	/// <summary>Raised when the action row is picked; the selection returns to the last destination first.</summary>
	public event Action? ActionRowInvoked;

	/// <summary>Fires with the lead action row's name when one is picked: the host runs the command, and the selection returns to the last destination regardless of outcome.</summary>
	public event Action<string>? RailAction;

	/// <summary>The breakpoint below which the rail is forced to Compact. Set to a non-null value to enable forcing. Subclasses override to opt in.</summary>
	protected virtual float? RailForcedCompactBelow => null;

	/// <summary>True while the host width is below the forced-compact breakpoint — exposes the responsive-forcing state for tests and chrome bindings.</summary>
	public bool RailForcedCompact => RailForcedCompactBelow is { } bp && Bounds.Width > 0 && Bounds.Width < bp;
	/// <summary>The rail's expanded state view over the NavigationView's own mode. Setting records a user choice. Responsive forcing is a width→mode function: forcing Compact records the Expanded state it overrode; recovering above the breakpoint restores that Expanded. A deliberate Compact pick while wide stays respected.</summary>
	public bool RailExpanded
	{
		get => Nav.DisplayMode == NavigationDisplayMode.Expanded;
		// The setter records the choice, so a user Expanded also comes back after a forced
		// collapse.
		set { _expandedByChoice = value; Nav.DisplayMode = value ? NavigationDisplayMode.Expanded : NavigationDisplayMode.Compact; Layout(); }
	}

	/// <summary>Toggle invoked by subclasses' action-row click handling.</summary>
	public void ToggleRail() => RailExpanded = !RailExpanded;

	/// <summary>Text of the selected rail row, or null when nothing or the action row is selected.</summary>
	public string? SelectedDestination
	{
		get
		{
			// Bounds are checked because SelectedIndex can point past Items after the list
			// changes.
			if (Nav.SelectedIndex < 0 || Nav.SelectedIndex == ActionRowIndex || Nav.SelectedIndex >= Nav.Items.Count) return null;
			return Nav.Items[Nav.SelectedIndex].Text;
		}
	}

	/// <summary>Selects the first rail row with the given text — the restore path for navigation memory. Returns false when no row has that text.</summary>
	public bool SelectDestination(string text)
	{
		// Matching is by text, so when captions repeat the first match wins.
		var index = Nav.Items.ToList().FindIndex(i => i.Text == text);
		if (index < 0) return false;
		Nav.SelectedIndex = index;
		return true;
	}

	/// <summary>Extension hook for subclasses that need to refresh per-section state after a page swap.</summary>
	protected virtual void OnPageShown(UiElement page) { }

	public void ShowPage(UiElement page)
	{
		// Showing the page already mounted does nothing, so there is no unmount and remount.
		if (ReferenceEquals(_currentPage, page)) return;
		if (_currentPage != null) UnmountPage(_currentPage);
		_currentPage = page;
		MountPage(page);
		Layout();
		OnPageShown(page);
	}

	/// <summary>Subclass policy hook: add the page to the content column (element children) or replace the scene surface (takeover).</summary>
	protected abstract void MountPage(UiElement page);

	/// <summary>Subclass policy hook: remove the page from the content column or release the scene surface. Called before the next MountPage.</summary>
	protected abstract void UnmountPage(UiElement page);

	/// <summary>Lead actions keep their slot after they are picked — a transient action must not become the page's destination.</summary>
	private void OnRailSelectionChanged(int index)
	{
		if (index >= 0 && index < LeadRowCount)
		{
			// Every lead row is an action. The action is the routed event; the revert restores the destination selection either way.
			var name = index < LeadActionNames.Count ? LeadActionNames[index] : null;
			// The revert comes before the event, so the handler sees the destination selected
			// again; this set re-enters this method with a destination index.
			Nav.SelectedIndex = _lastDestination < LeadRowCount ? LeadRowCount : _lastDestination;
			if (!string.IsNullOrEmpty(name)) RailAction?.Invoke(name);
			return;
		}
		if (index != ActionRowIndex)
		{
			// -1, meaning cleared, is not remembered.
			if (index >= 0) _lastDestination = index;
			return; // destination row: remember it for later reverts.
		}
		Nav.SelectedIndex = _lastDestination;
		ActionRowInvoked?.Invoke();
	}

	public override void Layout()
	{
		// Responsive forcing: below the breakpoint the rail is forced to Compact so the content column keeps room on narrow windows; the Expanded state it overrode comes back once the width recovers.
		if (RailForcedCompactBelow is { } breakpoint)
		{
			if (RailForcedCompact && Nav.DisplayMode == NavigationDisplayMode.Expanded)
			{
				// Forced by width, not by the user: record the expanded state so the recovery branch below restores it.
				_expandedByChoice = true;
				Nav.DisplayMode = NavigationDisplayMode.Compact;
			}
			else if (!RailForcedCompact && _expandedByChoice)
			{
				// Only a recorded Expanded state is restored here, so a deliberately picked Compact stays respected.
				_expandedByChoice = false;
				Nav.DisplayMode = NavigationDisplayMode.Expanded;
			}
		}
		// Size the rail column to the nav's width, then offer the shell's width to a mounted ICollapseAware page.
		Columns[0] = GridLength.Pixels(Nav.PreferredWidth);
		// The width is pushed before base.Layout so the page sees it during its own arrange.
		if (_currentPage is ICollapseAware ca) ca.CollapseWidth = Bounds.Width;
		base.Layout();
	}
}
