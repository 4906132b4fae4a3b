/*
 * A settings panel that pairs a category list and a search box with a scrolling column of editor
 * rows for the selected category. Search text, trimmed, replaces the listed categories with the
 * catalog's search results. Clicking a listed item selects that category and shows its settings.
 * Row edits and invocations go out through the Save and Invoked callbacks.
 */
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Settings.Ui;

public sealed class SettingsSurface : Panel {
  private readonly SettingsCatalog _catalog;
  private readonly SettingsRows _rows;
  private readonly ListView _tree = new() { AutoSize = true, ActivateOnClick = true };
  private readonly TextBox _search = new() { FontSize = 12.5f, Placeholder = "Search settings" };
  private readonly ScrollView _scroller;
  private readonly SettingsFrame _frame;
  /// <summary>
  /// Categories now in the tree, in tree order; ItemInvoked indices point into this list, so it is
  /// replaced together with the tree items.
  /// </summary>
  private IReadOnlyList<SettingsCategory> _shown = [];

  public SettingsSurface() : this(SettingsCatalog.From([])) { }
  private SettingsSurface(SettingsCatalog catalog) : this(catalog, new SettingsStore(catalog.Schema)) { }
  public SettingsSurface(SettingsCatalog catalog, SettingsStore store) {
    ArgumentNullException.ThrowIfNull(catalog);
    ArgumentNullException.ThrowIfNull(store);
    _catalog = catalog;
    _rows = new SettingsRows(store){ Edited = () => Save?.Invoke(), Invoked = id => Invoked?.Invoke(id), SuppliedEditor = catalog.Editor };
    _scroller = new ScrollView { Content = _rows, ContentInsetRight = 12 };
    _frame = SettingsFrame.Build(_tree, _search);
    _frame.ShowCategory(_scroller);
    _search.TextChanged += _ => ShowTree(_catalog.Search(_search.Text.Trim()));
    // Indices outside the shown list are ignored.
    _tree.ItemInvoked += index => { if (index >= 0 && index < _shown.Count) Select(_shown[index].Name); };
    Children.Add(_frame.Root);
    ShowTree(_catalog.Categories);
  }

  public string? Selected { get; private set; }
  public IReadOnlyList<string> TreeForTest => [.. _shown.Select(c => c.Name)];
  public IReadOnlyList<string> EditorIdsForTest => _rows.Ids;
  public void SearchForTest(string query) => _search.Text = query;
  public void SelectForTest(string category) => Select(category);
  public SettingsFrame Frame => _frame;
  public Action? Save;
  public Action<string>? Invoked;

  private void Select(string category) {
    // Looks up the full catalog rather than the shown list; an unknown name clears Selected and
    // shows no rows.
    var categoryValue = _catalog.Categories.FirstOrDefault(c => c.Name == category);
    Selected = categoryValue?.Name;
    _rows.Show(categoryValue?.Settings ?? []);
    Layout();
  }

  private void ShowTree(IReadOnlyList<SettingsCategory> categories) {
    _shown = categories;
    _tree.Items.Clear(); _tree.Items.AddRange(categories.Select(c => c.Name));
    var current = Selected;
    // A selection still present after filtering is kept; otherwise the first listed category is
    // selected, or nothing when the list is empty.
    if (current is not null && categories.Any(c => c.Name == current)) return;
    if (categories.Count > 0) Select(categories[0].Name);
    else { Selected = null; _rows.Show([]); }
  }

  protected override SKColor ResolveBackground(ThemeData theme) =>
    Background ?? theme.Color.Surface;

  public override void Layout() {
    _frame.Root.Bounds = Bounds;
    _frame.Root.Layout();
  }
}
