using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// The right-hand side of a map client's shell: a tab with the layer list and a
/// tab with what the reader selected on the map. Further tabs can be added
/// through <see cref="Tabs"/>.
/// </summary>
public sealed class MapSidePane : UiElement
{
    public const string LayersTab = "Layers";
    public const string SelectionTab = "Selection";
    public const float HeaderHeight = 34f;

    private const int LayersIndex = 0;
    private const int SelectionIndex = 1;

    private int _wantedTab;

    public LayerPanel Layers { get; }
    public SelectionPane Selection { get; } = new();
    public TabControl Tabs { get; } = new() { HeaderHeight = HeaderHeight, FontSize = 12.5f };

    public MapSidePane(LayerPanel layers)
    {
        Layers = layers ?? throw new ArgumentNullException(nameof(layers));

        Tabs.Tabs.Add(new TabItem { Header = LayersTab, Content = Layers });
        Tabs.Tabs.Add(new TabItem { Header = SelectionTab, Content = Selection });
        // Tab changes made while the list is collapsed are ignored, because Layout forces the
        // layers tab then; remembering them would lose the reader's last real pick.
        Tabs.SelectionChanged += index => { if (!Layers.IsCollapsed) _wantedTab = index; };

        Children.Add(Tabs);

        Bounds = SKRect.Create(0, 0, 340, 400);
    }

    public int SelectedTab => _wantedTab;

    /// <summary>
    /// The width the pane should hold for this frame: the layer panel's own width.
    /// </summary>
    public float PanelWidth => Layers.PanelWidth;

    /// <summary>Whether the layer list is collapsed.</summary>
    public bool IsCollapsed => Layers.IsCollapsed;

    /// <summary>
    /// Put a selection in front of the reader — and jump to its tab. While the
    /// layer list is collapsed the pick is only remembered, so <see cref="Layout"/>
    /// shows it once the list is expanded again. Null clears the pane without
    /// touching the tab — a reader who opened it to look at the layers keeps that
    /// view when nothing is selected anymore.
    /// </summary>
    public void ShowSelection(MapFeatureRef? selected, string title, string kind, IReadOnlyList<(string Name, string Value)> facts)
    {
        Selection.Show(selected, title, kind, facts);

        if (!selected.HasValue)
        {
            return;
        }

        // Recorded even while collapsed, so the selection tab opens once the list expands.
        _wantedTab = SelectionIndex;

        if (!IsCollapsed)
        {
            Tabs.SelectedIndex = SelectionIndex;
        }
    }

    public override void Layout()
    {
        if (!IsParked)
        {
            // Height is whatever the parent offers; only the width is this pane's
            // to pick.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, PanelWidth, Bounds.Height));
        }

        // A collapsed layer list fills the column alone, without a header row;
        // otherwise the tab the reader picked last is shown.
        var collapsed = Layers.IsCollapsed;
        // The remembered tab is kept untouched while collapsed, so expanding again brings back the
        // tab the reader last had, or a selection that arrived meanwhile.
        var wanted = collapsed ? LayersIndex : _wantedTab;

        // Assigned only when it differs, so a layout pass doesn't raise SelectionChanged for no
        // change.
        if (Tabs.SelectedIndex != wanted)
        {
            Tabs.SelectedIndex = wanted;
        }

        // Zero header height hides the tab row while collapsed.
        Tabs.HeaderHeight = collapsed ? 0 : HeaderHeight;
        Tabs.ArrangeExact(Bounds);

        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var bounds = Bounds;

        using (var paint = new SKPaint { Color = theme.Color.Surface })
        {
            canvas.DrawRect(bounds, paint);
        }

        // A left border keeps the pane separate from the map beside it.
        using var border = new SKPaint
        {
            Color = theme.Color.Border,
            StrokeWidth = 1,
            Style = SKPaintStyle.Stroke,
        };

        // The half-pixel offset puts the 1-pixel stroke on a single pixel column instead of
        // blurring it across two.
        canvas.DrawLine(bounds.Left + 0.5f, bounds.Top, bounds.Left + 0.5f, bounds.Bottom, border);
    }
}
