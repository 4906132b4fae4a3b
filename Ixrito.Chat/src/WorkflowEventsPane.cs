using System.Threading;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The live events of the workflow run: invoked, completed, and what was surfaced for a decision.
///
/// Rows arrive from whatever thread the run runs on (<see cref="Post"/>) and are moved to the displayed list on
/// the UI thread during layout. Each row carries its since-run-start timestamp.
///
/// The copy action hands the whole event list, as text, to whoever handles <see cref="CopyRequested"/>.
/// </summary>
public sealed class WorkflowEventsPane : Panel
{
    /// <summary>
    /// Rows are drawn 44 units apart horizontally from the timestamp column, so the five-character
    /// timestamp fits at this font size.
    /// </summary>
    private const float Pad = 14f;
    private const float RowHeight = 21f;
    private const float FontSize = 11f;

    private readonly Label _heading = new() { Text = "Events", FontSize = 13f, Bold = true };
    private readonly Label _count = new() { FontSize = 10.5f };
    private readonly Button _copy = new() { Glyph = IconGlyph.Copy, Variant = ButtonVariant.Ghost, Text = "" };
    private readonly TextBlock _caveat = new() { FontSize = 10.5f };

    private readonly List<WorkflowEventRow> _rows = new();
    private readonly List<WorkflowEventRow> _pending = new();
    /// <summary>
    /// Guards only _pending. _rows is read and written on the UI thread alone, so drawing and
    /// copying take no lock.
    /// </summary>
    private readonly Lock _gate = new();

    public WorkflowEventsPane()
    {
        Children.Add(_heading);
        Children.Add(_count);
        Children.Add(_copy);
        Children.Add(_caveat);
        _caveat.Text = "Verb wording is descriptive — the invoked/completed event names are unverified against the SDK and must be read from it before these strings ship.";
        _copy.Clicked += CopyNow;
    }

    /// <summary>The composed transcript. Handler wires the real clipboard here.</summary>
    public event Action<string>? CopyRequested;

    /// <summary>While the run is still going — a streaming line is drawn after the rows.</summary>
    public bool Streaming { get; set; }

    /// <summary>The event rows, oldest first.</summary>
    public IReadOnlyList<WorkflowEventRow> Rows => _rows;

    /// <summary>Called from the orchestration's background thread. Drained on the next layout pass.</summary>
    public void Post(WorkflowEventRow row)
    {
        // Only the pending list is touched here, so a background post never races a layout or draw
        // that is walking _rows.
        using (_gate.EnterScope()) _pending.Add(row);
    }

    /// <summary>A new run clears the events from the previous one.</summary>
    public void Clear()
    {
        // _rows is cleared outside the lock, so Clear must run on the UI thread. A row posted
        // after this call shows up in the new run's list.
        using (_gate.EnterScope()) _pending.Clear();
        _rows.Clear();
    }

    public void PumpForTest() => Drain();

    private void Drain()
    {
        using (_gate.EnterScope())
        {
            // An empty queue returns early, so a layout pass with nothing new does no list work.
            if (_pending.Count == 0) return;
            // Rows are appended in the order they were posted, which keeps Rows oldest first.
            _rows.AddRange(_pending);
            _pending.Clear();
        }
    }

    /// <summary>
    /// With no handler attached, the click does nothing and the text is never built.
    /// </summary>
    private void CopyNow() => CopyRequested?.Invoke(AsText());

    /// <summary>Every row, since-run-start timestamp in front, oldest first.</summary>
    public string AsText()
        => string.Join('\n', _rows.Select(r => $"{r.Seconds,6:0.00}s  {r.Text}"));

    public override void Layout()
    {
        // Rows are moved here rather than in OnDraw, so the count label and caveat position below
        // match what is drawn.
        Drain();
        float x = Bounds.Left + Pad;
        float width = Math.Max(0f, Bounds.Width - Pad * 2f);
        float y = Bounds.Top + Pad;

        _heading.Bounds = SKRect.Create(x, y, 70, 20);
        _count.Text = _rows.Count == 0 ? "" : $"{_rows.Count} · newest last";
        // Starts 74 units in, past the 70-wide heading. The 26 units held back leave room for the
        // 22-wide copy button.
        _count.Bounds = SKRect.Create(x + 74, y + 2, Math.Max(0f, width - 74 - 26), 16);
        // Lifted 2 units so the 22-high button centres on the 20-high heading.
        _copy.Bounds = SKRect.Create(Bounds.Right - Pad - 22, y - 2, 22, 22);
        y += 30;

        // The caveat sits at the pane's bottom edge unless the rows push it lower. With 5 rows and
        // no streaming line, it can't start above y + 105 + 14.
        float caveatTop = Math.Max(y + _rows.Count * RowHeight + (Streaming ? RowHeight : 0f) + Pad,
            Bounds.Bottom - Pad - 56f);
        _caveat.Bounds = SKRect.Create(x, caveatTop, width, 56);
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        ThemeData theme = Theme.Current;
        using SKFont font = theme.Typography.MonoFont(FontSize);
        using SKPaint paint = new() { IsAntialias = true };
        float x = Bounds.Left + Pad;
        // The extra 30 must match the y += 30 in Layout, or the rows overlap the heading.
        float y = Bounds.Top + Pad + 30;
        SKFontMetrics metrics = font.Metrics;

        foreach (WorkflowEventRow row in _rows)
        {
            // Ascent is negative, so this centres the glyphs vertically in the 21-unit row.
            float baseline = y + RowHeight / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            paint.Color = theme.Color.TextMuted;
            canvas.DrawText($"{row.Seconds,5:0.00}s", x, baseline, SKTextAlign.Left, font, paint);
            paint.Color = ToneColor(row.Tone, theme);
            canvas.DrawText(row.Text, x + 44f, baseline, SKTextAlign.Left, font, paint);
            y += RowHeight;
        }

        if (Streaming)
        {
            paint.Color = theme.Color.TextMuted;
            float baseline = y + RowHeight / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText("· streaming …", x, baseline, SKTextAlign.Left, font, paint);
        }
    }

    /// <summary>
    /// Any tone not listed, including future ones, falls back to the disabled colour.
    /// </summary>
    private SKColor ToneColor(WorkflowEventTone tone, ThemeData theme)
        => tone switch
        {
            WorkflowEventTone.Routing => theme.Color.AccentText,
            WorkflowEventTone.Approval => theme.Color.StatusNew,
            WorkflowEventTone.Completion => theme.Color.StatusPass,
            _ => theme.Color.TextDisabled,
        };

    // ---- deterministic inspection ------------------------------------------------------------

    /// <summary>The display strings, oldest first.</summary>
    public IReadOnlyList<string> RowTextForTest => new List<string>(_rows.Select(r => r.Text));
    public Button CopyButtonForTest => _copy;
    public void ClickCopyForTest() => CopyNow();
    public string CountTextForTest => _count.Text;
}
