using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The ACTIVITY BLOCK: one run of agent work as a header line (status dot, verb, tally of tasks,
/// tool uses, tokens and time) over a body that lists its tasks, the live line and the paths it
/// touched. Mounted in the chat transcript, in a run row and in the workflow run pane; the mounts
/// only decide where it sits and what it is fed. Clicking it asks for the body to open or close
/// (<see cref="ToggleRequested"/>); the mount decides.
/// </summary>
public sealed class ChatActivityBlock : UiElement
{
    private const float HeaderHeight = 40f;
    private const float LineHeight = 20f;
    private const float PadX = 12f;
    private const float ChevronSeat = 28f;

    private readonly List<ChatActivityTask> _tasks = new();
    private string _verb = "";
    private bool _running;
    private bool _failed;
    private bool _stopped;
    private DateTimeOffset _began;
    private DateTimeOffset? _ended;
    private TimeSpan? _knownElapsed;
    private DateTimeOffset _knownAt;
    private bool _expanded;
    private float _pulse;

    /// <summary>The block was clicked: the mount flips <see cref="Expanded"/> (or not).</summary>
    public event Action? ToggleRequested;

    /// <summary>Whether the body shows. While running with <see cref="ExpandWhileRunning"/> it shows regardless.</summary>
    public bool Expanded
    {
        get => _expanded;
        set => _expanded = value;
    }

    /// <summary>Whether the body opens by itself while the run is live.</summary>
    public bool ExpandWhileRunning { get; set; }

    /// <summary>The clock elapsed time is read from.</summary>
    public TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>No pulse: the running dot holds still.</summary>
    public bool ReduceMotion { get; set; }

    /// <summary>Tool calls made so far.</summary>
    public int ToolUses { get; set; }

    /// <summary>Tokens spent so far.</summary>
    public long Tokens { get; set; }

    /// <summary>What the run is doing right now; empty hides the line.</summary>
    public string LiveLine { get; set; } = "";

    /// <summary>The files the run touched most recently.</summary>
    public IReadOnlyList<string> LivePaths { get; set; } = Array.Empty<string>();

    /// <summary>Room the mount keeps at the header's right (a Stop button, a tally).</summary>
    public float HeaderRightInset { get; set; }

    /// <summary>The elapsed time as of now, when the mount knows it better than the block's own clock (a stored run).</summary>
    public TimeSpan KnownElapsed
    {
        get => _knownElapsed ?? Elapsed;
        set
        {
            _knownElapsed = value;
            _knownAt = Clock.GetUtcNow();
        }
    }

    /// <summary>Whether the run is still live.</summary>
    public bool IsRunning => _running;

    /// <summary>The header's title.</summary>
    public string Title => _verb;

    /// <summary>The tasks, in order.</summary>
    public IReadOnlyList<ChatActivityTask> Tasks => _tasks;

    /// <summary>Left edge of the chevron seat at the header's right.</summary>
    public float ChevronLeftX => Bounds.Right - ChevronSeat;

    /// <summary>Right end of the header's summary text, where a mount may add chips.</summary>
    public float SummaryEndX { get; private set; }

    /// <summary>Baseline of the header's text.</summary>
    public float SummaryBaselineY => Bounds.Top + HeaderHeight / 2 + 4;

    /// <summary>Whether the body is showing now.</summary>
    public bool ShowsBody => _expanded || (_running && ExpandWhileRunning);

    public ChatActivityBlock()
    {
        Cursor = CursorType.Hand;
    }

    /// <summary>Opens a run under <paramref name="verb"/>: the clock starts and the dot goes live.</summary>
    public void BeginRun(string verb)
    {
        _verb = verb;
        _running = true;
        _failed = false;
        _stopped = false;
        _began = Clock.GetUtcNow();
        _ended = null;
        _knownElapsed = null;
    }

    /// <summary>Settles the run under <paramref name="title"/>; the clock stops.</summary>
    public void EndRun(string title, bool failed, bool stopped)
    {
        _verb = title;
        _running = false;
        _failed = failed;
        _stopped = stopped;
        _ended = Clock.GetUtcNow();
    }

    /// <summary>Replaces the task list.</summary>
    public void SetTasks(IReadOnlyList<ChatActivityTask> tasks)
    {
        _tasks.Clear();
        _tasks.AddRange(tasks);
    }

    private TimeSpan Elapsed
    {
        get
        {
            var now = Clock.GetUtcNow();
            // A known elapsed time keeps counting from the moment it was given while the run is
            // live, and stands as given once the run is settled.
            if (_knownElapsed is { } known)
                return _running ? known + (now - _knownAt) : known;
            if (_began == default) return TimeSpan.Zero;
            return (_ended ?? now) - _began;
        }
    }

    /// <summary>The header's tally: tasks, tool uses, tokens and time, the parts that have any.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (_tasks.Count > 0)
            {
                int done = _tasks.Count(t => t.Done);
                parts.Add(_running ? $"{done}/{_tasks.Count} tasks" : $"{_tasks.Count} task{(_tasks.Count == 1 ? "" : "s")}");
            }
            if (ToolUses > 0) parts.Add($"{ToolUses} tool use{(ToolUses == 1 ? "" : "s")}");
            if (Tokens > 0) parts.Add(Tokens >= 1000 ? $"{Tokens / 1000.0:0.#}k tokens" : $"{Tokens} tokens");
            var elapsed = Elapsed;
            if (elapsed > TimeSpan.Zero) parts.Add(FormatElapsed(elapsed));
            return string.Join(" · ", parts);
        }
    }

    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
        : elapsed.TotalMinutes >= 1 ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
        : $"{Math.Max(0, (int)elapsed.TotalSeconds)}s";

    private int BodyLines =>
        _tasks.Count + (LiveLine.Length > 0 ? 1 : 0) + LivePaths.Count;

    public override void Update(float deltaSeconds)
    {
        if (_running && !ReduceMotion) _pulse = (_pulse + deltaSeconds) % 1.2f;
        base.Update(deltaSeconds);
    }

    public override void Layout()
    {
        // The block reports its own height: the header, plus the body's lines while it shows.
        float height = HeaderHeight + (ShowsBody && BodyLines > 0 ? BodyLines * LineHeight + 8 : 0);
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, height));
        base.Layout();
    }

    protected override void OnClick() => ToggleRequested?.Invoke();

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var border = new SKPaint { Color = theme.Color.Border, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
        canvas.DrawRoundRect(new SKRoundRect(Bounds, 8), border);

        // The status dot: accent while live (pulsing unless motion is reduced), then the
        // verdict's colour.
        var dotColor = _running ? theme.Color.Accent
            : _failed ? theme.Color.StatusFail
            : _stopped ? theme.Color.TextDisabled
            : theme.Color.StatusPassText;
        byte alpha = _running && !ReduceMotion ? (byte)(140 + 115 * MathF.Abs(MathF.Sin(_pulse / 1.2f * MathF.PI))) : (byte)255;
        using (var dot = new SKPaint { Color = dotColor.WithAlpha(alpha), IsAntialias = true })
            canvas.DrawCircle(Bounds.Left + PadX + 4, Bounds.Top + HeaderHeight / 2, 4, dot);

        float x = Bounds.Left + PadX + 16;
        float baseline = SummaryBaselineY;
        using var titleFont = theme.Typography.SemiBoldFont(12.5f);
        using var metaFont = theme.Typography.Font(11.5f);
        using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
        float right = ChevronLeftX - HeaderRightInset;
        canvas.DrawText(_verb, x, baseline, SKTextAlign.Left, titleFont, ink);
        x += titleFont.MeasureText(_verb) + 10;
        var summary = Summary;
        ink.Color = theme.Color.TextMuted;
        if (summary.Length > 0 && x + metaFont.MeasureText(summary) <= right)
        {
            canvas.DrawText(summary, x, baseline, SKTextAlign.Left, metaFont, ink);
            x += metaFont.MeasureText(summary);
        }
        SummaryEndX = x;

        if (BodyLines > 0)
            IconRenderer.Draw(canvas, ShowsBody ? IconGlyph.ChevronUp : IconGlyph.ChevronDown,
                SKRect.Create(ChevronLeftX + 7, Bounds.Top + HeaderHeight / 2 - 7, 14, 14), theme.Color.TextMuted);

        if (!ShowsBody) return;
        float y = Bounds.Top + HeaderHeight + 14;
        float left = Bounds.Left + PadX + 16;
        foreach (var task in _tasks)
        {
            // Done tasks take a check, failed ones a cross, open ones a hollow ring.
            var glyphRect = SKRect.Create(left - 16, y - 10, 12, 12);
            if (task.Failed) IconRenderer.Draw(canvas, IconGlyph.Close, glyphRect, theme.Color.StatusFail);
            else if (task.Done) IconRenderer.Draw(canvas, IconGlyph.Check, glyphRect, theme.Color.StatusPassText);
            else
            {
                using var ring = new SKPaint { Color = theme.Color.Accent, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f, IsAntialias = true };
                canvas.DrawCircle(glyphRect.MidX, glyphRect.MidY, 4.5f, ring);
            }
            ink.Color = task.Done || task.Failed ? theme.Color.TextMuted : theme.Color.Text;
            var line = task.Name;
            if (task.ToolUses > 0) line += $" · {task.ToolUses} tool use{(task.ToolUses == 1 ? "" : "s")}";
            if (task.Tokens > 0) line += $" · {task.Tokens} tokens";
            canvas.DrawText(line, left, y, SKTextAlign.Left, metaFont, ink);
            y += LineHeight;
        }
        if (LiveLine.Length > 0)
        {
            ink.Color = theme.Color.TextMuted;
            canvas.DrawText(LiveLine, left, y, SKTextAlign.Left, metaFont, ink);
            y += LineHeight;
        }
        using var mono = theme.Typography.MonoFont(10.5f);
        ink.Color = theme.Color.TextDisabled;
        foreach (var path in LivePaths)
        {
            canvas.DrawText(path, left, y, SKTextAlign.Left, mono, ink);
            y += LineHeight;
        }
    }
}
