using System;
using Ixrito;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>One run in the chat column: the ACTIVITY BLOCK, in row clothing (ADR 0029's third mount). Running, the header carries Stop at its right; settled, the tally keeps that place. The block carries everything inside; this carries row chrome, origin chip and runner word — co-present, never joined (ADR §5).</summary>
public sealed class RunRowView : Panel
{
    private readonly ChatRunRow _run;
    private readonly ChatActivityBlock _block = new();
    private readonly Button? _stop;
    private readonly Button? _retry;
    private readonly ClickTarget _originHit = new();
    private readonly TextBlock _finished = new() { FontSize = 11.5f };

    public event Action? StopRequested;
    public event Action? RetryRequested;
    public event Action? OpenSessionRequested;

    public RunRowView(ChatRunRow run, System.TimeProvider? clock = null, bool expandWhileRunning = true)
    {
        _run = run;
        _block.ToggleRequested += () => _block.Expanded = !_block.Expanded;
        if (clock is not null) _block.Clock = clock;
        _block.ExpandWhileRunning = expandWhileRunning;
        _block.BeginRun(run.Verb);
        // A zero or negative elapsed time is left unset so the block does not show a duration it
        // was never given.
        if (run.Elapsed > System.TimeSpan.Zero) _block.KnownElapsed = run.Elapsed;
        _block.SetTasks(run.Tasks);
        _block.ToolUses = run.ToolUses;
        _block.Tokens = run.Tokens;
        _block.LiveLine = run.LiveLine;
        _block.LivePaths = run.LivePaths;
        // A settled run is ended straight away so that its failed or stopped state shows at once,
        // without ever animating as running.
        if (run.Outcome != ChatRunOutcome.Running) _block.EndRun(run.Verb, run.Outcome == ChatRunOutcome.Failed, run.Outcome == ChatRunOutcome.Stopped);

        Children.Add(_block);

        // Origin chip click region. The chip is session attribution only; unknown
        // owner text stays muted and non-linking. It is a sibling, not a Button
        // child; its bounds are placed at Layout.
        _originHit.Clicked += () => OpenSessionRequested?.Invoke();
        Children.Add(_originHit);

        // Stop and the finished tally are mutually exclusive: a running row never carries the
        // tally, and a settled row never carries Stop.
        if (run.Outcome == ChatRunOutcome.Running)
        {
            _stop = new Button { Text = "Stop", Variant = ButtonVariant.Tertiary, Bounds = SKRect.Create(0, 0, 62, 24) };
            _stop.Clicked += () => StopRequested?.Invoke();
            Children.Add(_stop);
        }
        else
        {
            _finished.Text = run.Finished;
            Children.Add(_finished);
            if (run.Retryable)
            {
                _retry = new Button { Text = "Retry now", Variant = ButtonVariant.Tertiary, Bounds = SKRect.Create(0, 0, 86, 24) };
                _retry.Clicked += () => RetryRequested?.Invoke();
                Children.Add(_retry);
            }
        }
    }

    public string OriginText => _run.Origin;
    public string RunnerText => _run.Runner;
    public bool HasStop => _stop is not null;
    public SKRect RightControlBoundsForTest => _stop?.Bounds ?? _finished.Bounds;
    public string FinishedTextForTest => _finished.Text;
    public string RunIdForTest => _run.Id;
    public string NameForTest => _run.AgentName;

    /// <summary>The Stop button, for an adapter to render outside the canvas. Null on settled rows.</summary>
    public Button? StopButtonForTest => _stop;

    /// <summary>The retry button, for an adapter to render outside the canvas. Null when pointless.</summary>
    public Button? RetryButtonForTest => _retry;

    /// <summary>The origin-chip hit target, for an adapter to route a click. Empty when there is no session chip.</summary>
    public UiElement OriginChipForTest => _originHit;

    /// <summary>The block's clock. Nothing animates before this is pointed at a ticking one.</summary>
    public System.TimeProvider Clock { get => _block.Clock; set => _block.Clock = value; }

    /// <summary>Forwards to the block: the epoch mount's picture frame, with no animation at all.</summary>
    public bool ReduceMotion { get => _block.ReduceMotion; set => _block.ReduceMotion = value; }

    /// <summary>Whether the run expands by itself while it runs. The inspector's live log goes FIRST and small (ADR 0029): with several agents working at once, a fleet of expanded blocks shoves the selected run's log below the fold, so a moment after you open it you are staring at other agents' lines again. The condensed tasks line and both meters still show while collapsed; the caret opens the log.</summary>
    public bool ExpandWhileRunning { get => _block.ExpandWhileRunning; set => _block.ExpandWhileRunning = value; }

    /// <summary>The block, component verb by component verb.</summary>
    public ChatActivityBlock Block => _block;

    public override void Layout()
    {
        _block.ArrangeExact(Bounds);
        var bh = _block.SizeRequest.Height;
        // The row adopts the block's own height once the block reports one. The 0.5px tolerance
        // keeps sub-pixel differences from resizing the row on every layout, and a height of 1 or
        // less is ignored.
        if (bh > 1f && System.Math.Abs(bh - Bounds.Height) > 0.5f) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, bh));
        // This has to run after the Stop or tally bounds are set on the previous layout pass,
        // since the chip's right limit is read from them.
        _originHit.Bounds = OriginChipRect() ?? SKRect.Empty;
        var rx = _block.ChevronLeftX - 10f;
        float right;
        if (_stop is not null) { _stop.Bounds = SKRect.Create(rx - 62, Bounds.Top + 8, 62, 24); right = 62; }
        else
        {
            using var ff = Theme.Current.Typography.Font(11.5f);
            // The tally is measured with the same 11.5pt size as its TextBlock, plus 4px of slack
            // so the measured text is not clipped.
            var tw = ff.MeasureText(_finished.Text) + 4;
            // The retry button sits rightmost, with the tally 8px to its left, both right-aligned
            // to 10px before the chevron.
            if (_retry is not null) { _retry.Bounds = SKRect.Create(rx - 86, Bounds.Top + 8, 86, 24); _finished.Bounds = SKRect.Create(rx - 86 - 8 - tw, Bounds.Top + 12, tw, 16); right = 86 + 8 + tw; }
            else { _finished.Bounds = SKRect.Create(rx - tw, Bounds.Top + 12, tw, 16); right = tw; }
        }
        // The block reserves this many pixels at its header's right for the Stop button or the
        // tally and retry, plus a 10px gap. Example: retry 86 + gap 8 + a 40px tally gives 134, so
        // the inset is 144.
        _block.HeaderRightInset = right + 10;
        base.Layout();
    }

    public override void Draw(SKCanvas canvas) { base.Draw(canvas); DrawChips(canvas); }

    private SKRect? OriginChipRect()
    {
        // Only a non-empty, session-linked origin gets a click region; otherwise the bounds are
        // empty and clicks do nothing.
        if (!_run.OriginIsSession || _run.Origin.Length == 0) return null;
        using var f = Theme.Current.Typography.Font(11f);
        // This must match the right edge used in DrawChips, so the click region sits exactly over
        // the drawn origin chip.
        var right = (_stop?.Bounds ?? _finished.Bounds).Left - 10;
        var x = _block.SummaryEndX + 12;
        var y = _block.SummaryBaselineY;
        var w = f.MeasureText(_run.Origin) + 16;
        // The chip is dropped whole rather than clipped when it would run into the right-hand
        // control, so no click region exists for a chip that is not drawn.
        return x + w > right ? null : new SKRect(x, y - 12, x + w, y + 4);
    }

    private void DrawChips(SKCanvas canvas)
    {
        var t = Theme.Current;
        using var font = Theme.Current.Typography.Font(11f);
        // Origin and runner chips: muted border; a session origin takes accent ink.
        var chips = new System.Collections.Generic.List<(string text, bool accent)>();
        if (_run.Origin.Length > 0) chips.Add((_run.Origin, _run.OriginIsSession));
        if (_run.Runner.Length > 0) chips.Add((_run.Runner, false));
        if (chips.Count == 0) return;
        var right = (_stop?.Bounds ?? _finished.Bounds).Left - 10;
        var x = _block.SummaryEndX + 12;
        var y = _block.SummaryBaselineY;
        foreach (var (text, accent) in chips)
        {
            var w = font.MeasureText(text) + 16;
            // Chips are laid out left to right and stop at the first one that would overflow, so
            // the runner chip is dropped before the origin chip.
            if (x + w > right) return;
            var r = new SKRect(x, y - 12, x + w, y + 4);
            using (var pen = new SKPaint { IsAntialias = true, Color = t.Color.Border, Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
                canvas.DrawRoundRect(r, 8, 8, pen);
            using var ink = new SKPaint { IsAntialias = true, Color = accent ? t.Color.AccentText : t.Color.TextMuted };
            canvas.DrawText(text, x + 8, y, font, ink);
            x += w + 8;
        }
    }

    /// <summary>
    /// An invisible element that only turns a click into an event. It has no drawing of its own,
    /// because DrawChips paints the chip.
    /// </summary>
    private sealed class ClickTarget : UiElement
    {
        public event Action? Clicked;
        protected override void OnDraw(SKCanvas canvas) { }
        protected override void OnClick() => Clicked?.Invoke();
    }
}
