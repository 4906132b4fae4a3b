/*
 * Shows one dataset's detail page: breadcrumb, title, a drift warning bar, and tabs for the schema
 * rows and a sample record. Show copies the dataset's values into the controls, rebuilds the
 * flattened schema rows, then calls Layout. Layout stacks the header parts top-down, gives the tab
 * control all remaining height, and indents each schema row by its depth. The row list is shared
 * state between Show, which fills it, and Layout and the read-only properties, which read it.
 */
using SkiaSharp;
using Ixrito.Markup;
using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Datasets;

/// <summary>
/// <para>What a dataset <i>is</i>. The drift advisory is an <see cref="InfoBar"/> at the top of the
/// page, because drift is something you want to notice, not dig for.</para>
/// <para><b>Schema</b> is a list of fields where indentation and a twisty carry the nesting.
/// <b>Record</b> shows a sample JSON object with a copy action.</para>
/// </summary>
public sealed class DatasetDetailPage : Panel, ICollapseAware
{
    /// <summary>
    /// Pad insets the header and schema rows; RowH is both the breadcrumb's vertical step and the
    /// fixed height of every schema row.
    /// </summary>
    private const float Pad = 16, Gap = 10, RowH = 30;

    public DatasetDetail? Dataset { get; private set; }
    private readonly Breadcrumb _crumbs = new();
    private readonly TextBlock _title = new() { FontSize = 17 };
    private readonly InfoBar _drift = new() { Severity = InfoBarSeverity.Warning, Title = "Schema drift", IsClosable = false, IsOpen = false, WrapMessage = true };
    private readonly TabControl _tabs = new();
    private readonly Panel _schema = new();
    /// <summary>
    /// Flattened schema rows in display order; each row keeps its depth and child flag so Layout
    /// can indent without walking the tree again.
    /// </summary>
    private readonly List<(TextBlock row, int depth, bool hasChildren)> _fields = new();
    private readonly JsonView _record = new() { ShowFolding = true };
    private readonly Button _copy = new() { Text = "Copy record", Variant = ButtonVariant.Ghost };

    /// <summary>Back to the dataset list (clicking the breadcrumb).</summary>
    public event Action? BackRequested;

    public DatasetDetailPage()
    {
        // Any breadcrumb item raises BackRequested, including the current dataset's own crumb,
        // because the clicked item is ignored.
        _crumbs.ItemClicked += _ => BackRequested?.Invoke();
        _tabs.Tabs.AddRange(new TabItem { Header = "Schema", Content = _schema },
            new TabItem { Header = "Record", Content = WrapRecord() });
        foreach (UiElement child in new UiElement[] { _crumbs, _title, _drift, _tabs }) Children.Add(child);
    }

    private Panel WrapRecord() // record + copy button, full width rather than boxed in a toolbar
    {
        var panel = new RecordPane(_record, _copy);
        return panel;
    }

    public bool ShowsDrift => _drift.IsOpen;
    public IReadOnlyList<string> Crumbs => _crumbs.Items;
    /// <summary>
    /// Returns a fresh list of each row's text and left edge, so it only reflects positions after a
    /// Layout pass.
    /// </summary>
    public IReadOnlyList<(string field, float left)> SchemaRowBounds =>
        new List<(string, float)>(_fields.Select(f => (f.row.Text, f.row.Bounds.Left)));
    public IReadOnlyList<(string field, int depth, bool hasChildren)> SchemaRows =>
        new List<(string, int, bool)>(_fields.Select(f => (f.row.Text, f.depth, f.hasChildren)));
    public TabControl Tabs => _tabs;

    private float _collapseWidth;

    /// <summary>The width the layout runs at; falls back to the page's own width while unset.</summary>
    public float CollapseWidth { get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width; set => _collapseWidth = value; }

    public void Show(DatasetDetail dataset)
    {
        Dataset = dataset;
        _crumbs.Items.Clear();
        _crumbs.Items.Add("Datasets");
        _crumbs.Items.Add(dataset.Source);
        _title.Text = dataset.Id;
        _drift.IsOpen = dataset.DriftNote is not null;
        _drift.Message = dataset.DriftNote ?? "";

        // The old TextBlocks are detached from the schema panel before the list is cleared;
        // otherwise rows from the previous dataset would stay on screen.
        foreach (var f in _fields) _schema.Children.Remove(f.row);
        _fields.Clear();
        AddFields(dataset.Schema);

        _record.Text =
            "{\n  \"id\": \"a41f\",\n  \"captured_at\": \"2026-08-26T02:15:00Z\",\n  \"payload\": { \"amount\": 1284.50, \"currency\": \"EUR\" }\n}";
        Layout();
    }

    private void AddFields(IReadOnlyList<SchemaField> fields)
    {
        foreach (var f in fields)
        {
            // Leaf rows get three spaces in place of the twisty and its space, so names line up
            // with those of parent rows at the same depth.
            string glyph = f.HasChildren ? "▾ " : "   ";
            string nullable = f.Nullable ? "nullable" : "required";
            var row = new TextBlock { FontSize = 12.5f, Text = $"{glyph}{f.Name}   {f.Type}   {nullable}" };
            // Recursion runs pre-order, so each parent is followed directly by all its
            // descendants; the depth stored is the field's own Depth, not the recursion level.
            _fields.Add((row, f.Depth, f.HasChildren));
            _schema.Children.Add(row);
            AddFields(f.Children);
        }
    }

    private const float IndentPerLevel = 16;

    public override void Layout()
    {
        float x = Bounds.Left + Pad, width = Math.Max(0, Bounds.Width - Pad * 2);
        float y = Bounds.Top + Pad;

        _crumbs.Arrange(SKRect.Create(x, y, width, 20));
        y += RowH;
        _title.Arrange(SKRect.Create(x, y, width, 24));
        y += 34;
        // A closed drift bar is arranged to an empty rect and adds no height. With the page top at
        // 0 and no drift, the crumbs sit at 16, the title at 46 and the tabs start at 80.
        if (_drift.IsOpen)
        {
            float h = _drift.MeasuredHeight(width);
            _drift.Arrange(SKRect.Create(x, y, width, h));
            y += h + Gap;
        }
        else _drift.Arrange(SKRect.Empty);

        // The tabs span the full page width without Pad, and the height is clamped to zero when
        // the header reaches past the bottom.
        _tabs.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, Math.Max(0, Bounds.Bottom - y)));

        // Rows are placed from the schema panel's current bounds, after the tab control has been
        // arranged.
        float fy = _schema.Bounds.Top + Pad;
        foreach (var (row, depth, _) in _fields)
        {
            // Each depth level shifts the row right by 16 and narrows it by the same amount, so a
            // depth-2 row starts 32 px further in and is 32 px narrower.
            row.Arrange(SKRect.Create(_schema.Bounds.Left + Pad + depth * IndentPerLevel, fy,
                Math.Max(0, _schema.Bounds.Width - Pad * 2 - depth * IndentPerLevel), RowH));
            fy += RowH;
        }
        base.Layout();
    }

    /// <summary>Record pane: full-width JSON view with the copy action bottom-left.</summary>
    private sealed class RecordPane : Panel
    {
        private readonly JsonView _code;
        private readonly Button _copy;
        public RecordPane(JsonView code, Button copy)
        {
            _code = code; _copy = copy;
            Children.Add(code); Children.Add(copy);
        }
        public override void Layout()
        {
            // With a pane height of 400, the code view runs from top+10 to top+352 (400 − 30 − 28)
            // and the 130-wide copy button fills top+362 to top+390, leaving a 10 px gap between
            // them.
            float pad = Gap;
            float actionH = 28;
            _code.Arrange(SKRect.Create(Bounds.Left + pad, Bounds.Top + pad, Math.Max(0, Bounds.Width - pad * 2), Math.Max(0, Bounds.Height - pad * 3 - actionH)));
            _copy.Arrange(SKRect.Create(Bounds.Left + pad, Bounds.Bottom - pad - actionH, 130, actionH));
            base.Layout();
        }
    }
}
