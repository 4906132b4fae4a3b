/*
 * Lays out notebook cells down the panel and draws them, with an optional queue status strip
 * pinned above. Each Layout pass rebuilds the cell and gutter hit rectangles, adjusted for scroll;
 * OnClick and OnDraw then read those rectangles. Layout runs again when the queue raises Changed,
 * the selection moves, editing begins or ends, or a scroll is applied. Pointer-down stores the
 * position, and the later click tests it against the strip, then the gutters, then the cell
 * bodies. While a cell is edited, its source is not drawn and the one shared TextBox sits over its
 * first line.
 */
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A notebook: an ordered list of <see cref="NotebookCell"/>s laid down a
/// gutter. Each carries a ``[n]`` execution count; a running cell shows
/// ``[*]``, and when the bound <see cref="NotebookQueue"/> has a queue a
/// strip above the cells reports what the queue is doing — running or held.
/// </summary>
public sealed class Notebook : Panel
{
    /// <summary>
    /// Width of the left column that holds the gutter mark and takes run clicks. Source text and
    /// the editor start to its right.
    /// </summary>
    public const float Gutter = 46;
    public const float ToolbarHeight = 36;
    public const float StatusStripHeight = 22;
    public const float MinHeight = 420;
    public const float QueueStripHeight = 30;
    public const float QueuePadX = 10;
    public const float QueuePadY = 6;

    private const float CellPadX = 12, CellPadY = 10;
    /// <summary>
    /// CellHeight and OnDraw both step by this value, so measured cell heights match the drawn
    /// lines.
    /// </summary>
    private const float LineHeight = 19.4f;
    private const float OutputGap = 6;

    public List<NotebookCell> Cells { get; } = [];
    public NotebookCell? Selected { get; private set; }
    public NotebookCell? Editing { get; private set; }
    public NotebookQueue Queue { get; }

    public event Action<NotebookCell>? SelectionChanged;

    /// <summary>
    /// Raised when a code cell's gutter is clicked — the host's cue to run
    /// the cell.
    /// </summary>
    public event Action<NotebookCell>? RunCellRequested;

    /// <summary>
    /// Raised when an edited cell's source is submitted, for a caller to
    /// persist it. Editing ends with the submit.
    /// </summary>
    public event Action<NotebookCell, string>? SourceChanged;

    /// <summary>The single-line editor, reused per cell; given an empty
    /// rect while nothing is being edited.</summary>
    private readonly TextBox _editor = new();

    /// <summary>
    /// Both lists are filled in Cells order by Layout, with the scroll offset applied. After Cells
    /// changes, they are stale until the next Layout.
    /// </summary>
    private readonly List<(SKRect Rect, NotebookCell Cell)> _cellRects = [];
    private readonly List<(SKRect Rect, NotebookCell Cell)> _gutterRects = [];
    public IReadOnlyList<(SKRect Rect, NotebookCell Cell)> CellRects => _cellRects;
    private SKRect _queueStrip;
    public bool ShowsQueueStrip => !_queueStrip.IsEmpty;
    public SKRect QueueStripBounds => _queueStrip;
    private float _scrollY;
    /// <summary>
    /// OnClick receives no position, so the click is tested against the point stored at
    /// pointer-down.
    /// </summary>
    private SKPoint _lastPoint;

    public Notebook(NotebookQueue? queue = null)
    {
        Queue = queue ?? new NotebookQueue();
        Queue.Changed += Layout;
        Children.Add(_editor);
        _editor.Submitted += text =>
        {
            // The edited cell is read before EndEdit clears Editing, so SourceChanged still gets
            // the cell.
            if (Editing is { } edited) SourceChanged?.Invoke(edited, text);
            EndEdit();
        };
    }

    public void Select(NotebookCell? cell)
    {
        // Selecting the already selected cell raises no event and skips the re-layout.
        if (ReferenceEquals(Selected, cell)) return;
        Selected = cell;
        SelectionChanged?.Invoke(cell);
        Layout();
    }

    public void BeginEdit(NotebookCell cell)
    {
        Editing = cell;
        _editor.Text = cell.Source;
        Scene?.SetFocus(_editor);
        Layout();
    }

    public void EndEdit()
    {
        Editing = null;
        Layout();
    }

    private static float CellHeight(NotebookCell cell)
    {
        // Split always returns at least one piece, so empty source counts as one line. For
        // "a\nb\nc", height is 2*10 + 3*19.4 = 78.2; two outputs on a code cell add 6 + 2*19.4,
        // giving 123.
        var lines = Math.Max(1, cell.Source.Split('\n').Length);
        var height = 2 * CellPadY + lines * LineHeight;
        // This must match OnDraw's output condition, or drawn outputs would overflow the cell's
        // rectangle.
        if (cell.Kind == NotebookCellKind.Code && cell.Outputs.Count > 0)
            height += OutputGap + cell.Outputs.Count * LineHeight;
        return height;
    }

    protected internal override void OnPointerDown(PointerEvent e) => _lastPoint = e.Position;

    protected internal override void OnClick()
    {
        // The strip is tested first. Cells scrolled up can have rectangles lying under it, and a
        // click on the strip only clears the selection.
        if (_queueStrip.Contains(_lastPoint)) { Select(null); return; }
        foreach (var (rect, cell) in _gutterRects)
        {
            if (!rect.Contains(_lastPoint)) continue;
            // A gutter click on a non-code cell is consumed without selecting the cell.
            if (cell.IsRunnable) RunCellRequested?.Invoke(cell);
            return;
        }
        foreach (var (rect, cell) in _cellRects)
            if (rect.Contains(_lastPoint)) { Select(cell); return; }
        Select(null);
    }
    protected internal override bool OnScroll(float delta)
    {
        var content = _cellRects.Count == 0 ? 0 : ContentHeight;
        // When everything fits, nothing scrolls and the scroll is reported as not handled.
        if (content <= Bounds.Height) return false;
        // Delta is subtracted, so a negative delta moves down the content. For content 800 and
        // bounds 500, offset 0 with delta -120 becomes 120, capped at 300.
        _scrollY = Math.Clamp(_scrollY - delta, 0, content - Bounds.Height);
        Layout();
        return true;
    }
    /// <summary>
    /// Adds the strip height when it shows, so the scroll range covers the cells pushed down by the
    /// strip.
    /// </summary>
    private float ContentHeight => Cells.Sum(CellHeight) + (ShowsQueueStrip ? QueueStripHeight : 0);

    public override void Layout()
    {
        _cellRects.Clear();
        _gutterRects.Clear();
        _queueStrip = SKRect.Empty;
        // With no bounds, the rectangle lists stay empty, so clicks select nothing and nothing is
        // drawn.
        if (Bounds.IsEmpty)
        {
            _editor.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        float y = Bounds.Top;
        if (Queue.HasQueue)
        {
            _queueStrip = SKRect.Create(Bounds.Left, y, Bounds.Width, QueueStripHeight);
            y += QueueStripHeight;
        }

        // Re-clamped on every pass because cells may have shrunk or bounds grown since the last
        // scroll. For content 600 in bounds 500, the offset is capped at 100.
        _scrollY = Math.Clamp(_scrollY, 0, Math.Max(0, ContentHeight - Bounds.Height));
        // Only the cells move with the scroll; the strip rectangle was placed before the offset.
        y -= _scrollY;
        foreach (var cell in Cells)
        {
            var height = CellHeight(cell);
            _cellRects.Add((SKRect.Create(Bounds.Left, y, Bounds.Width, height), cell));
            _gutterRects.Add((SKRect.Create(Bounds.Left, y, Gutter, height), cell));
            y += height;
        }

        // FirstOrDefault yields a default tuple with a null Cell when the edited cell is no longer
        // in Cells. In that case the editor is collapsed.
        if (Editing is { } editing
            && _cellRects.FirstOrDefault(c => ReferenceEquals(c.Cell, editing)) is var hit
            && hit.Cell is not null)
        {
            // The editor covers one line height at the first source line, right of the gutter,
            // with its width floored at zero.
            _editor.Arrange(SKRect.Create(hit.Rect.Left + Gutter, hit.Rect.Top + CellPadY,
                Math.Max(0, hit.Rect.Width - Gutter - CellPadX), LineHeight));
        }
        else _editor.Arrange(SKRect.Empty);
        base.Layout();
    }

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var theme = Theme.Current;
        using var font = theme.Typography.MonoFont(12.5f);
        using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.Text };
        using var mutedText = new SKPaint { IsAntialias = true, Color = theme.Color.TextMuted };
        using var errorText = new SKPaint { IsAntialias = true, Color = theme.Color.StatusFail };
        using var divider = new SKPaint { IsAntialias = false, Color = theme.Color.Border, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        using var selection = new SKPaint { IsAntialias = true, Color = theme.Color.Accent, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
        using var queueSurface = new SKPaint { IsAntialias = true, Color = theme.Color.Surface };

        if (ShowsQueueStrip)
        {
            canvas.DrawRect(_queueStrip, queueSurface);
            var pending = Queue.Pending.Count;
            // Pluralises only the held message; the running message uses the bare count.
            var status = Queue.IsHeld ? $"Held — {pending} cell{(pending == 1 ? "" : "s")} still queued" : $"Running — {pending} queued";
            canvas.DrawText(status, _queueStrip.Left + 10, _queueStrip.MidY + 4, SKTextAlign.Left, font, mutedText);
        }
        canvas.Save();
        // Clipping below the strip keeps cells scrolled up from painting over it.
        canvas.ClipRect(ShowsQueueStrip ? new SKRect(Bounds.Left, _queueStrip.Bottom, Bounds.Right, Bounds.Bottom) : Bounds, SKClipOperation.Intersect);
        foreach (var (rect, cell) in _cellRects)
        {
            if (ReferenceEquals(cell, Selected)) canvas.DrawRect(rect, selection);

            var mark = cell.GutterMark;
            if (mark.Length > 0)
                canvas.DrawText(mark, rect.Left + Gutter - 10, rect.Top + CellPadY + CellPadX, SKTextAlign.Right, font, mutedText);

            float x = rect.Left + Gutter, y = rect.Top + CellPadY + CellPadX;
            foreach (var line in cell.Source.Split('\n'))
            {
                // For the edited cell, the source is not drawn but y still advances per line. This
                // keeps its outputs where CellHeight reserved room for them.
                if (!ReferenceEquals(cell, Editing))
                    canvas.DrawText(line, x, y, SKTextAlign.Left, font, paint);
                y += LineHeight;
            }
            if (cell.Kind == NotebookCellKind.Code && cell.Outputs.Count > 0)
            {
                y += OutputGap;
                foreach (var output in cell.Outputs)
                {
                    canvas.DrawText(output.Text, x, y, SKTextAlign.Left, font, output.IsError ? errorText : mutedText);
                    y += LineHeight;
                }
            }
            canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, divider);
        }
        canvas.Restore();
    }
}

/// <summary>
/// One cell of a <see cref="Notebook"/>: its source, its outputs once it has
/// run, and the ``[n]`` / ``[*]`` / ``[ ]`` mark a row shows.
/// </summary>
public sealed class NotebookCell
{
    public NotebookCellKind Kind { get; set; }
    public List<NotebookOutput> Outputs { get; } = [];
    public int? ExecutionCount { get; set; }
    public NotebookCellState State { get; set; }
    public TimeSpan? Duration { get; set; }
    public string Source { get; set; } = "";

    /// <summary>
    /// Only code cells get a run request from a gutter click or show an execution mark.
    /// </summary>
    public bool IsRunnable => Kind == NotebookCellKind.Code;

    /// <summary>``[3]`` once run, ``[*]`` while running, ``[ ]`` never run,
    /// and nothing at all for a cell that is not code.</summary>
    public string GutterMark => Kind switch
    {
        NotebookCellKind.Code => State switch
        {
            NotebookCellState.Running => "[*]",
            NotebookCellState.Done when ExecutionCount is { } n => $"[{n}]",
            _ => "[ ]"
        },
        _ => ""
    };

    /// <summary>Reset everything that changed when the cell ran, so the
    /// cell can run again cleanly — same source, fresh outputs, count,
    /// timing.</summary>
    public void ClearOutput()
    {
        // Source and Kind are left as they are; only the run results and state return to Idle.
        Outputs.Clear();
        ExecutionCount = null;
        Duration = null;
        State = NotebookCellState.Idle;
    }
}
