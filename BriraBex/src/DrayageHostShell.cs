using Ixrito;
using Module = Ixrito.IHostedModule;

namespace BriraBex;

/// <summary>
/// The window's one shell: a header above one module rail and one content area of that module's own shell.
/// </summary>
/// <remarks>
/// A covering shape, per this library's design (<see cref="ModuleShell"/>): the host owns the window's chrome,
/// the rail and the header, and asks each module only for what it declares — its destinations, its page keys,
/// its lifecycle. A module never reaches beyond its own area.
/// </remarks>
public sealed class DrayageHostShell : Grid
{
    private const int RailColumn = 0;
    private const int RuleColumn = 1;
    private const int ContentColumn = 2;
    private const int ColumnCount = 3;
    private const int HeaderRow = 0;
    private const int BodyRow = 1;
    private const int FooterRow = 2;
    /// <summary>The host's own rail destination: the signed-in account, beside the modules' destinations.</summary>
    /// <remarks>
    /// Its page is the settings page the host passes in. Reserved alongside a module's page key: a module may
    /// not take it.
    /// </remarks>
    public const string SettingsKey = "settings";

    /// <summary>The account row's label in the rail.</summary>
    public const string SettingsLabel = "Settings";

    /// <summary>The header's height; the rail and content begin below it.</summary>
    public const float HeaderHeight = 44f;

    /// <summary>The footer's height; the rail and content end above it.</summary>
    public const float FooterHeight = 34f;

    private readonly IReadOnlyList<Module> _modules;
    private readonly Separator _railRule;
    // The content area holds whatever mounted module's shell is showing; rails last the window's life, the page
    // host only swaps which one.
    private readonly PageHost _content = new();
    private Module? _footerModule;
    private string? _footerDestination;
    // Which surface the footer describes: a module's own page (the default) or the host's settings page.
    private bool _footerSettings;

    /// <param name="modules">The hosted modules, one rail row each, in rail order.</param>
    /// <param name="initialKey">The module whose page opens at start; <c>null</c> opens the first module's.</param>
    /// <param name="settings">
    /// The page the settings row mounts. <c>null</c> leaves the shell with no settings row.
    /// </param>
    /// <param name="title">
    /// The window's banner; it names the product unless the host passes otherwise.
    /// </param>
    public DrayageHostShell(IReadOnlyList<Module> modules, string? initialKey = null, UiElement? settings = null, string? title = null)
    {
        ArgumentNullException.ThrowIfNull(modules);
        if (modules.Count == 0)
        {
            throw new ArgumentException("A host with no modules is an empty window.", nameof(modules));
        }
        // Keys compare ordinally, so "Home" and "home" are two distinct keys, not a clash.
        var clash = modules.GroupBy(m => m.Key, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (clash is not null)
        {
            throw new ArgumentException($"Two modules share the key '{clash.Key}'.", nameof(modules));
        }
        if (settings is not null && modules.Any(m => string.Equals(m.Key, SettingsKey, StringComparison.Ordinal)))
        {
            // Two destinations cannot occupy one key, and the settings row wins it: a module taking 'settings'
            // would silently land a rail click on the account page.
            throw new ArgumentException($"A module takes the key '{SettingsKey}', which is the host's Settings row.", nameof(modules));
        }

        _modules = modules;
        SettingsPage = settings;
        ColumnSpacing = 0;
        RowSpacing = 0;

        Rail = new NavigationView { DisplayMode = NavigationDisplayMode.Expanded };
        foreach (var module in modules)
        {
            Rail.Items.Add(new NavigationItem { Text = module.Label, Glyph = module.Glyph });
        }
        if (settings is not null)
        {
            // Last row, mounted below the modules' own with its own gap, so it never reads as one of them.
            Rail.Items.Add(new NavigationItem { Text = SettingsLabel, Glyph = IconGlyph.Settings });
            // One bottom item pins the settings row apart from the module rows above it.
            Rail.BottomItemCount = 1;
        }

        Header = new HeaderBar { Title = title ?? Product };
        Footer = new StatusBar { CornerRadius = 0 };
        _railRule = new Separator { Orientation = Orientation.Vertical, Thickness = 1 };

        // The rail column is sized off the navigation's own preferred width.
        Columns.Add(GridLength.Pixels(Rail.PreferredWidth));
        Columns.Add(GridLength.Pixels(1));
        Columns.Add(GridLength.Star(1));
        Rows.Add(GridLength.Pixels(HeaderHeight));
        Rows.Add(GridLength.Star(1));
        Rows.Add(GridLength.Pixels(FooterHeight));
        // The header spans the window's full width, above the rail; the footer spans it below both.
        Add(Header, row: HeaderRow, column: RailColumn, rowSpan: 1, columnSpan: ColumnCount);
        Add(Rail, row: BodyRow, column: RailColumn, rowSpan: 1, columnSpan: 1);
        Add(_railRule, row: BodyRow, column: RuleColumn, rowSpan: 1, columnSpan: 1);
        Add(_content, row: BodyRow, column: ContentColumn, rowSpan: 1, columnSpan: 1);
        Add(Footer, row: FooterRow, column: RailColumn, rowSpan: 1, columnSpan: ColumnCount);
        Rail.SelectionChanged += OnRailSelectionChanged;
        // Expanding or collapsing the rail changes its preferred width, so the column must be laid
        // out again.
        Rail.DisplayModeChanged += _ => Layout();
        foreach (var module in modules)
        {
            // A module's own destination changing is its business; the window's answers are here.
            module.Shell.Nav.SelectionChanged += _ => UpdateFooter();
            // A module's own rail stays expanded, with no mode toggle of its own.
            module.Shell.RailExpanded = true;
            module.Shell.Nav.ShowModeToggle = false;
        }

        // The initial key is checked only after the rail and its handlers exist, yet before
        // anything is mounted.
        if (initialKey is not null && IndexOf(initialKey) < 0)
        {
            throw new ArgumentException($"No module '{initialKey}' to open on; hosted: {string.Join(", ", modules.Select(m => m.Key))}.", nameof(initialKey));
        }
        // With no initial key, the first module opens.
        Show(initialKey ?? modules[0].Key);
    }

    /// <summary>The one placement both the mount and the resize share, so the column's width is never two answers.</summary>
    public override void Layout()
    {
        // The rail column's width is re-read from the rail on every layout, so it tracks the
        // display mode.
        Columns[RailColumn] = GridLength.Pixels(Rail.PreferredWidth);
        UpdateFooter();
        base.Layout();
    }

    /// <summary>The app's title, shown in the header.</summary>
    public const string Product = "BriraBex";

    /// <summary>The rail, which is the window's destination list.</summary>
    public NavigationView Rail { get; }

    /// <summary>The title bar the account chip's dropdown opens from.</summary>
    public HeaderBar Header { get; }

    /// <summary>The footer, naming the current surface.</summary>
    public StatusBar Footer { get; }

    /// <summary>The hosted modules, in rail order.</summary>
    public IReadOnlyList<Module> Modules => _modules;

    /// <summary>The module whose page is showing; <c>null</c> before the first <see cref="Show"/>.</summary>
    public Module? Current { get; private set; }

    /// <summary>The settings page the settings row mounts; <c>null</c> when the host composed none.</summary>
    public UiElement? SettingsPage { get; }

    /// <summary>Whether the settings page is the one showing.</summary>
    public bool SettingsShown { get; private set; }

    /// <summary>Show a module's page, or the settings page by its key.</summary>
    /// <param name="key">The module's key, exactly as hosted.</param>
    /// <returns><c>false</c> for a key matching no module, leaving the shown page untouched.</returns>
    public bool Show(string key)
    {
        // The settings key wins only when a settings page exists; otherwise it falls through to
        // the module lookup and fails there.
        if (SettingsPage is not null && string.Equals(key, SettingsKey, StringComparison.Ordinal))
        {
            MountSettings();
            // The settings row sits just past the module rows, so its index equals the module
            // count.
            Rail.SelectedIndex = _modules.Count;
            return true;
        }
        var index = IndexOf(key);
        if (index < 0)
        {
            return false;
        }
        Mount(_modules[index]);
        // Rail selection is set after mounting; the selection event then reaches Mount, which
        // returns early.
        Rail.SelectedIndex = index;
        return true;
    }

    private int IndexOf(string key) => _modules.ToList().FindIndex(m => string.Equals(m.Key, key, StringComparison.Ordinal));

    private void Mount(Module module)
    {
        // Coming back from settings to the same module must still remount, because the content
        // area holds the settings page.
        if (!SettingsShown && ReferenceEquals(Current, module))
        {
            return;
        }
        Current = module;
        SettingsShown = false;
        // The whole module shell fills the content area as one body.
        _content.Content = module.Shell;
        UpdateFooter();
        Layout();
    }

    private void MountSettings()
    {
        if (SettingsShown || SettingsPage is null)
        {
            return;
        }
        SettingsShown = true;
        _content.Content = SettingsPage;
        UpdateFooter();
        Layout();
    }

    private void UpdateFooter()
    {
        if (Current is null)
        {
            return;
        }
        if (SettingsShown)
        {
            // The footer text is written only on a change of surface, so repeated layouts do not
            // reassign it.
            if (!_footerSettings)
            {
                _footerSettings = true;
                _footerModule = null;
                _footerDestination = null;
                Footer.Text = SettingsLabel;
            }
            return;
        }
        // The window reports its module's own destination rather than its own rail's.
        var destination = Current.Shell.SelectedDestination;
        // Nothing is rewritten while both the module and its destination are unchanged.
        if (ReferenceEquals(Current, _footerModule)
            && string.Equals(destination, _footerDestination, StringComparison.Ordinal))
        {
            return;
        }
        _footerSettings = false;
        _footerModule = Current;
        _footerDestination = destination;
        // An empty destination shows the module's label alone, e.g. "Home", otherwise "Home ·
        // Loads".
        Footer.Text = string.IsNullOrEmpty(destination) ? Current.Label : $"{Current.Label} · {destination}";
    }

    private void OnRailSelectionChanged(int index)
    {
        // Indexes below the module count map to modules and the count itself maps to settings;
        // anything else, such as -1, is ignored.
        if (index >= 0 && index < _modules.Count)
        {
            Mount(_modules[index]);
        }
        // The settings row sits past the modules' own; clicking it while already there is a no-op.
        else if (index == _modules.Count && SettingsPage is not null)
        {
            MountSettings();
        }
    }
}
