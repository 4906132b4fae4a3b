using System.Linq;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The library area. It lists the library as rows: `Name · 5 steps` is quiet and `Name · 2 errors` is a red chip.
/// The open workflow is marked by a tinted fill. Right-click opens Rename · Duplicate · Delete through the
/// framework context-menu, and setting <see cref="UiElement.ContextMenu"/> is the whole contract. A header line
/// carries the New button. An empty library shows a hint instead of rows.
///
///  • Names are truncated against a ~26-column budget, because that is what the panel can show.
///  • No left accent rail (``▎``): a rail column would shift every name under it.
///  • Errors get a READ error chip (string + theme color), and the ``· N steps`` / ``· N errors`` tail moves into
///    the name cell so both outcomes fit.
/// </summary>
public sealed class WorkflowLibraryPanel : Panel
{
    private const int RowLabelBudget = 26;

    private readonly Label _header = new() { Text = "WORKFLOWS" };
    private readonly Button _new = new() { Text = "New", Variant = ButtonVariant.Ghost, TextColor = null };
    private readonly StackPanel _rows = new() { Spacing = 2f, AutoSize = true, StretchCross = true };
    // The scrolling LIST is the viewport: a bare StackPanel grows to its content and nothing clips it.
    private readonly ScrollView _scroll = new();
    private readonly Label _empty = new();
    private readonly List<(WorkflowLibraryRow Row, LibraryRowView View)> _entries = new();

    public WorkflowLibraryPanel()
    {
        _header.FontSize = 10.5f;
        _empty.FontSize = 11.5f;
        // The accent colour is read here from the current theme rather than in the initializer,
        // where TextColor is null.
        _new.TextColor = Theme.Current.Color.AccentText;
        // The scrolling LIST is the viewport, not the panel: New stays put while rows scroll.
        _scroll.Content = _rows;
        Children.Add(_header);
        Children.Add(_new);
        Children.Add(_scroll);
        Children.Add(_empty);
        _new.Clicked += () => NewWorkflowRequested?.Invoke();
        // Starting with an empty list shows the hint and lays out the header before the host
        // supplies any rows.
        SetRows(System.Array.Empty<WorkflowLibraryRow>());
    }

    /// <summary>A row body was clicked. The HOST loads the newly selected workflow and sets
    /// <see cref="SelectedId"/> — the panel never opens a file.</summary>
    public event Action<string>? WorkflowSelected;

    /// <summary>The New button. Owned by the HOST, which decides what happens to the open document first.</summary>
    public event Action? NewWorkflowRequested;

    /// <summary>A right-clicked row's named action. The host confirms Delete and runs Rename and Duplicate.</summary>
    public event Action<string, WorkflowRowAction>? RowActionRequested;

    /// <summary>The id of the open workflow, whose row wears <see cref="OpenRowFill"/>. Null when nothing is
    /// open. Read when the rows are built.</summary>
    public string? SelectedId { get; set; }

    /// <summary>Rebuilds the rows in the given order (no re-sort here). An empty list shows the empty-state
    /// hint instead of rows.</summary>
    public void SetRows(IReadOnlyList<WorkflowLibraryRow> rows)
    {
        // Both lists are cleared before rebuilding, so calling SetRows again replaces the rows
        // rather than appending to them. The test accessors read _entries, so it has to stay in
        // step with _rows.
        _entries.Clear();
        _rows.Children.Clear();
        foreach (var row in rows)
        {
            // Step and error are one finding → one number in name+count phrase:
            // an error overrides the bare step count with its own wording.
            var detail = row.ErrorCount > 0
                ? $"{row.ErrorCount} error{(row.ErrorCount == 1 ? "" : "s")}"
                : $"{row.NodeCount} step{(row.NodeCount == 1 ? "" : "s")}";

            // The count is a small, muted tail; a finding is what earns the error color.
            var view = new LibraryRowView
            {
                Name = Fit(row.Name, detail),
                Tail = row.ErrorCount > 0 ? "" : detail,
                ChipText = row.ErrorCount > 0 ? detail : "",
                Selected = row.Id == SelectedId,
                Bounds = SKRect.Create(0, 0, 0, 30),
            };
            // The id is copied into a local so each row's click handler raises its own row's id.
            var id = row.Id;
            view.Clicked += () => WorkflowSelected?.Invoke(id);
            // The framework does the popup: setting ContextMenu is the whole contract. List rather than array:
            // a caller that mutates its own array after opening would corrupt the open menu.
            view.ContextMenu = RowMenu(row).ToList();
            _rows.Children.Add(view);
            _entries.Add((row, view));
        }
        // The empty hint's text doubles as the layout switch: Layout reads its length to choose
        // between the hint and the scroll list.
        _empty.Text = rows.Count == 0 ? "None yet" : "";
        Layout();
    }

    /// <summary>The fill behind the open workflow's row.</summary>
    public static readonly SKColor OpenRowFill = new(0xFF26282D);

    /// <summary>"Name · N steps" with the name TRUNCATED to <see cref="RowLabelBudget"/> minus the detail,
    /// so a full filename does not clip the panel.</summary>
    private static string Fit(string name, string tail)
    {
        // Worked example: "2 errors" is 8 characters, so the budget is 26 − 8 − 3 = 15, and a
        // longer name keeps 14 characters plus "…". The floor of 6 keeps a few letters visible
        // even when the detail is very long.
        var budget = Math.Max(6, RowLabelBudget - tail.Length - 3); // 3 = the " · " separator
        // Slicing to budget − 1 leaves room for the ellipsis, so a truncated name is exactly
        // budget characters long.
        return name.Length <= budget ? name : name[..(budget - 1)] + "…";
    }

    // Delete is last after a separator and red: the same terminal-destructive shape as File ▸ Quit.
    private IReadOnlyList<MenuItem> RowMenu(WorkflowLibraryRow row)
    {
        var rename = new MenuItem { Text = "Rename" };
        rename.Clicked += () => RowActionRequested?.Invoke(row.Id, WorkflowRowAction.Rename);
        var duplicate = new MenuItem { Text = "Duplicate" };
        duplicate.Clicked += () => RowActionRequested?.Invoke(row.Id, WorkflowRowAction.Duplicate);
        var delete = new MenuItem { Text = "Delete", TextColor = Theme.Current.Color.StatusFail };
        delete.Clicked += () => RowActionRequested?.Invoke(row.Id, WorkflowRowAction.Delete);
        return [rename, duplicate, MenuItem.Separator(), delete];
    }

    /// <summary>
    /// Test accessors. RowForTest and RowMenuLabelsForTest throw when the id is not present,
    /// because First throws on no match.
    /// </summary>
    public IReadOnlyList<string> RowLabelsForTest => _entries.Select(e => e.View.LabelForTest).ToList();
    public LibraryRowView RowForTest(string id) => _entries.First(e => e.Row.Id == id).View;
    public void ClickRowForTest(string id) => WorkflowSelected?.Invoke(id);
    public Button NewButtonForTest => _new;
    public string EmptyTextForTest => _empty.Text;
    public IReadOnlyList<string> RowMenuLabelsForTest(string id) =>
        (_entries.First(e => e.Row.Id == id).View.ContextMenu ?? new List<MenuItem>()).Select(i => i.IsSeparator ? "—" : i.Text).ToList();

    // A header line with New at its right, then the row list (or the empty hint) below it.
    public override void Layout()
    {
        var x = Bounds.Left + 10;
        var width = Math.Max(0, Bounds.Width - 20);
        var top = Bounds.Top + 14;
        // The New button is at most 44 wide and never wider than the panel. The header takes
        // whatever width is left, minus a 6 DIP gap.
        var headerSize = Math.Min(44, width);
        _header.Bounds = SKRect.Create(x, top, Math.Max(0, width - headerSize - 6), 16);
        // The button sits 4 above the header's top and is 24 tall, so it is vertically centred on
        // the 16-tall header line.
        _new.Bounds = SKRect.Create(x + width - headerSize, top - 4, headerSize, 24);
        top += 26;
        if (_empty.Text.Length > 0)
        {
            _empty.Bounds = SKRect.Create(x, top, width, 48);
            // An empty rect hides the scroll view while the hint shows, and the reverse in the
            // else branch, so the two never overlap.
            _scroll.Bounds = SKRect.Empty;
        }
        else
        {
            _empty.Bounds = SKRect.Empty;
            // The list fills down to 10 above the panel bottom. Clamping to zero keeps a very
            // short panel from producing a negative height.
            _scroll.Bounds = SKRect.Create(x, top, width, Math.Max(0, Bounds.Bottom - 10 - top));
        }
        base.Layout();
    }
}

/// <summary>One library row: a rounded tint (selected/hover) behind a name cell and an optional annotation
/// cell. The annotation is either a red error-badge pill (``Release · 2 errors``) or a quiet <see cref="Tail"/>
/// count like ``Release  ·  5 steps``. The stock <see cref="Button"/> paints a pill and a label, not two cells,
/// so this view draws its own chrome.</summary>
public sealed class LibraryRowView : UiElement
{
    public string Name { get; set; } = "";
    public string Tail { get; set; } = "";
    public string ChipText { get; set; } = "";
    public bool Selected { get; set; }
    public event Action? Clicked;
    /// <summary>
    /// The test label joins the name with the chip when there is one, and with the tail otherwise,
    /// mirroring what gets drawn.
    /// </summary>
    public string LabelForTest => ChipText.Length > 0 ? $"{Name}  ·  {ChipText}" : $"{Name}  ·  {Tail}";
    public SKColor NameColorForTest => Selected ? Theme.Current.Color.AccentText : Theme.Current.Color.TextMuted;
    protected override void OnClick() => Clicked?.Invoke();

    /// <summary>The name as it is DRAWN — truncated with an ellipsis when the annotation cells leave too little
    /// room. Measured against the drawn width at draw time, so one path owns the ellipsis; the model name stays whole.</summary>
    public string FittedNameForTest
    {
        get
        {
            using var nameFont = Theme.Current.Typography.Font(12.5f);
            return FittedName(nameFont);
        }
    }

    private string FittedName(SKFont nameFont)
    {
        var t = Theme.Current;
        float tail;
        if (ChipText.Length > 0)
        {
            using var f = t.Typography.Font(10.5f);
            // The reserved width is the pill (text plus 6 padding on each side) plus the 8 gap
            // that OnDraw adds after the name.
            tail = f.MeasureText(ChipText) + 12 + 8; // pill text + horizontal padding
        }
        else if (Tail.Length > 0)
        {
            using var f = t.Typography.Font(11f);
            tail = f.MeasureText("·  " + Tail) + 8;
        }
        else
        {
            tail = 0;
        }
        // The 8 × 2 covers the left inset and the gap after the name. When nothing fits, the name
        // is returned whole instead of as a lone ellipsis.
        var available = Bounds.Width - 8 * 2 - tail;
        if (available <= 0 || nameFont.MeasureText(Name) <= available) return Name;
        var s = Name;
        while (s.Length > 1 && nameFont.MeasureText(s + "…") > available) s = s[..^1].TrimEnd();
        return s + "…";
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var t = Theme.Current;
        if (Selected || IsHovered)
        {
            using var fill = new SKPaint
            {
                Color = Selected ? WorkflowLibraryPanel.OpenRowFill : t.Color.SurfaceHover,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(Bounds, 4, 4, fill);
        }
        var left = Bounds.Left + 8;
        using var nameFont = t.Typography.Font(12.5f);
        using var nameBrush = new SKPaint { Color = NameColorForTest, IsAntialias = true };
        // This centres the text vertically. Ascent is negative in Skia metrics, so subtracting
        // half of ascent plus descent moves the baseline below MidY.
        var baseline = Bounds.MidY - (nameFont.Metrics.Ascent + nameFont.Metrics.Descent) / 2;
        var draw = FittedName(nameFont);
        canvas.DrawText(draw, left, baseline, SKTextAlign.Left, nameFont, nameBrush);
        // The annotation starts 8 after the width of the fitted name as drawn, not the full name,
        // so it follows the ellipsis.
        left += nameFont.MeasureText(draw) + 8;
        if (ChipText.Length > 0)
        {
            using var chipFont = t.Typography.Font(10.5f);
            var chipWidth = chipFont.MeasureText(ChipText);
            // The pill is 18 tall and centred on the row, with 6 padding on each side of the chip
            // text.
            var pill = SKRect.Create(left, Bounds.MidY - 9, chipWidth + 12, 18);
            using var pillFill = new SKPaint { Color = t.Color.StatusFail.WithAlpha(30), IsAntialias = true };
            canvas.DrawRoundRect(pill, 4, 4, pillFill);
            using var chipBrush = new SKPaint { Color = t.Color.StatusFail, IsAntialias = true };
            var chipBaseline = pill.MidY - (chipFont.Metrics.Ascent + chipFont.Metrics.Descent) / 2;
            canvas.DrawText(ChipText, pill.Left + 6, chipBaseline, SKTextAlign.Left, chipFont, chipBrush);
        }
        else if (Tail.Length > 0)
        {
            using var tailFont = t.Typography.Font(11f);
            using var tailBrush = new SKPaint { Color = t.Color.TextDisabled, IsAntialias = true };
            var tailBaseline = Bounds.MidY - (tailFont.Metrics.Ascent + tailFont.Metrics.Descent) / 2;
            canvas.DrawText("·  " + Tail, left, tailBaseline, SKTextAlign.Left, tailFont, tailBrush);
        }
    }
}
