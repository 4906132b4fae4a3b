using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The strip under a list: the list's foot line (<see cref="Text"/>) at the left and, at the
/// right, what the ticked rows of its <see cref="Grid"/> allow — "3 selected" (with
/// <see cref="SelectedSum"/>), one button per bulk set action, Delete, and the list's own
/// <see cref="FootAction"/>. A bulk button acts on the ticked rows its rule accepts and is
/// disabled when none does.
/// </summary>
public class FootStrip : Panel
{
    /// <summary>The strip's standard height.</summary>
    public const float Height = 34f;

    /// <summary>The bulk action name Delete raises <see cref="BulkInvoked"/> with.</summary>
    public const string DeleteAction = "delete";

    private const float PadX = 12f;
    private const float Gap = 8f;
    private const float ButtonHeight = 26f;

    private readonly List<SetAction> _actions = [];
    private readonly Button _delete = new() { Text = "Delete", Variant = ButtonVariant.Destructive, FontSize = 12f, Glyph = IconGlyph.Trash };
    private Func<IReadOnlyList<object>, bool>? _footEnabled;
    private DataGrid? _grid;

    private sealed record SetAction(string Name, Button Button, Func<object, bool> Eligible);

    public FootStrip()
    {
        _delete.Clicked += () =>
        {
            var rows = Eligible(DeleteEligible);
            if (rows.Count > 0) BulkInvoked?.Invoke(DeleteAction, rows);
        };
        FootAction.Clicked += () => FootActionInvoked?.Invoke(Ticked);
        Children.Add(_delete);
        Children.Add(FootAction);
    }

    [Description("The list's foot line, shown at the left.")]
    public string Text { get; set; } = "";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 12f;

    /// <summary>The grid whose ticked rows the bulk actions act on.</summary>
    public DataGrid? Grid
    {
        get => _grid;
        set
        {
            if (ReferenceEquals(_grid, value)) return;
            if (_grid is not null) _grid.TicksChanged -= OnTicks;
            _grid = value;
            if (_grid is not null) _grid.TicksChanged += OnTicks;
            OnTicks();
        }
    }

    /// <summary>The word after the count of ticked rows: "3 selected".</summary>
    [Description("The word after the count of ticked rows: \"3 selected\".")]
    public string SelectedNoun { get; set; } = "selected";

    /// <summary>How many rows are picked; follows the grid's ticks, and a page may set it itself.</summary>
    [Description("How many rows are picked. Follows the grid's ticks; a page that keeps its own pick may set it.")]
    public int SelectedCount { get; set; }

    /// <summary>A figure for the ticked rows shown after the count (null shows none).</summary>
    public Func<IReadOnlyList<object>, string?>? SelectedSum { get; set; }

    /// <summary>Which ticked rows Delete acts on; null offers no Delete.</summary>
    public Func<object, bool>? DeleteEligible { get; set; }

    /// <summary>Offers Delete while rows are ticked (needs <see cref="DeleteEligible"/>).</summary>
    [Description("Offers Delete while rows are ticked (needs DeleteEligible).")]
    public bool ShowDelete { get; set; } = true;

    /// <summary>The list's own action button (see <see cref="SetFootAction"/>); hidden until set.</summary>
    public Button FootAction { get; } = new() { FontSize = 12f, IsVisible = false };

    /// <summary>Raised with (action name, the ticked rows the action accepts).</summary>
    public event Action<string, IReadOnlyList<object>>? BulkInvoked;

    /// <summary>Raised with the ticked rows when <see cref="FootAction"/> is clicked.</summary>
    public event Action<IReadOnlyList<object>>? FootActionInvoked;

    /// <summary>Adds a bulk action shown while rows are ticked; it acts on the ticked rows <paramref name="eligible"/> accepts.</summary>
    public void AddSetAction(string name, string label, Func<object, bool> eligible)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(eligible);
        var button = new Button { Text = label, Variant = ButtonVariant.Secondary, FontSize = 12f };
        var action = new SetAction(name, button, eligible);
        button.Clicked += () =>
        {
            var rows = Eligible(action.Eligible);
            if (rows.Count > 0) BulkInvoked?.Invoke(action.Name, rows);
        };
        _actions.Add(action);
        Children.Insert(Children.IndexOf(_delete), button);
    }

    /// <summary>Shows the list's own action; <paramref name="enabledFor"/> decides from the ticked rows whether it can run.</summary>
    public void SetFootAction(string label, IconGlyph glyph, ButtonVariant variant, Func<IReadOnlyList<object>, bool> enabledFor)
    {
        FootAction.Text = label;
        FootAction.Glyph = glyph;
        FootAction.Variant = variant;
        FootAction.IsVisible = true;
        _footEnabled = enabledFor;
    }

    /// <summary>The grid's ticked rows (empty without a grid).</summary>
    private IReadOnlyList<object> Ticked => _grid?.TickedItems ?? [];

    private IReadOnlyList<object> Eligible(Func<object, bool>? rule) =>
        rule is null ? [] : Ticked.Where(rule).ToList();

    private void OnTicks() => SelectedCount = Ticked.Count;

    private string SelectionText()
    {
        if (SelectedCount <= 0) return "";
        string text = $"{SelectedCount:N0} {SelectedNoun}".TrimEnd();
        string? sum = SelectedSum?.Invoke(Ticked);
        return string.IsNullOrEmpty(sum) ? text : $"{text} · {sum}";
    }

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    public override void Layout()
    {
        bool picking = SelectedCount > 0 && Ticked.Count > 0;
        foreach (var action in _actions)
        {
            action.Button.IsVisible = picking;
            action.Button.IsEnabled = picking && Ticked.Any(action.Eligible);
        }
        _delete.IsVisible = picking && ShowDelete && DeleteEligible is not null;
        _delete.IsEnabled = _delete.IsVisible && Ticked.Any(DeleteEligible!);
        if (_footEnabled is not null) FootAction.IsEnabled = _footEnabled(Ticked);

        // Buttons pack from the right edge, the first added leftmost.
        float right = Bounds.Right - PadX;
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            if (!child.IsVisible) continue;
            float width = child is Button button ? Math.Max(64f, button.Measure().Width) : child.Bounds.Width;
            right -= width;
            child.ArrangeExact(SKRect.Create(right, Bounds.MidY - ButtonHeight / 2f, width, ButtonHeight));
            right -= Gap;
        }
        _buttonsLeft = right;
        base.Layout();
    }

    private float _buttonsLeft;

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var theme = Theme.Current;
        using var rule = new SKPaint { Color = theme.Color.Border };
        canvas.DrawRect(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 1f), rule);

        using var font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { IsAntialias = true, Color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled };
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        float left = Bounds.Left + PadX;
        float right = Math.Max(left, _buttonsLeft);

        string selection = SelectionText();
        if (selection.Length > 0)
        {
            using var bold = theme.Typography.SemiBoldFont(FontSize);
            paint.Color = theme.Color.Text;
            string shown = TextElide.Fit(selection, bold, Math.Max(0f, right - left)) ?? "";
            canvas.DrawText(shown, right, baseline, SKTextAlign.Right, bold, paint);
            right -= bold.MeasureText(shown) + 16f;
            paint.Color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        }
        if (Text.Length > 0 && right > left)
        {
            string shown = TextElide.Fit(Text, font, right - left) ?? "";
            canvas.DrawText(shown, left, baseline, SKTextAlign.Left, font, paint);
        }
    }
}
