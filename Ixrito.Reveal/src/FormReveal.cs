using System.ComponentModel;
using SkiaSharp;

namespace Ixrito.Reveal;

/// <summary>Frame chrome traced in over the content it is draped over, after which the content fades in.</summary>
public sealed class FormReveal : UiElement
{
    /// <summary>The window frame is traced first, over this many seconds at 1×.</summary>
    public const float WindowSeconds = 1.8f;

    /// <summary>Breathing room between the frames and the content under them.</summary>
    public const float PhaseGapSeconds = 0.25f;

    /// <summary>One rule's resolve.</summary>
    public const float DividerSeconds = 0.9f;

    /// <summary>Rules along one frame arrive this far after the last.</summary>
    public const float DividerStaggerSeconds = 0.22f;

    /// <summary>One field/button frame's resolve.</summary>
    public const float BlockSeconds = 1.1f;

    /// <summary>Frames in one bundle arrive this far after the last.</summary>
    public const float BlockStaggerSeconds = 0.2f;

    /// <summary>What the reader gets to make out before the contents appear.</summary>
    public const float FrameHoldSeconds = 0.45f;

    /// <summary>The contents' fade-in, on top of its hold.</summary>
    public const float ContentSeconds = 2f;

    /// <summary>The line's stroke settings.</summary>
    public RevealStroke Stroke { get; } = new();

    /// <summary>Line colour; the theme's border colour when unset.</summary>
    [Description("Line colour; the theme's border colour when unset — the rule it becomes.")]
    public SKColor? Color { get => Stroke.Color; set => Stroke.Color = value; }

    /// <summary>Line thickness.</summary>
    [Description("Line thickness; match the width of the rule it hands over to.")]
    public float Thickness { get => Stroke.Thickness; set => Stroke.Thickness = value; }

    /// <summary>Corner radius of the window frame; 0 for square.</summary>
    [Description("Corner radius of the window frame; match the canvas border's own radius.")]
    public float CornerRadius { get => Stroke.CornerRadius; set => Stroke.CornerRadius = value; }

    /// <summary>
    /// Elapsed is counted in 1× seconds, so every phase constant above stays fixed and only this
    /// factor changes how fast they pass. At 2, a 0.016 s frame advances Elapsed by 0.032.
    /// </summary>
    private float _speed = 1f;

    /// <summary>How fast everything traces and resolves — <c>1</c> is normal, higher is faster. Clamped to between <c>0.1</c> and <c>8</c>.</summary>
    public float Speed { get => _speed; set => _speed = Math.Clamp(value, 0.1f, 8f); }

    /// <summary>Seconds since the reveal began, scaled by <see cref="Speed"/>.</summary>
    public float Elapsed { get; private set; }

    /// <summary>True while the reveal is running.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>The window frame being traced; empty when there is none.</summary>
    public SKRect Window { get; private set; }

    /// <summary>
    /// These lists are reused rather than replaced, so Dividers and Blocks are live views that show
    /// later Begin, Reaim and Cancel changes.
    /// </summary>
    private readonly List<(SKPoint A, SKPoint B)> _dividers = [];
    private readonly List<SKRect> _blocks = [];

    /// <summary>The divider lines traced after the window frame.</summary>
    public IReadOnlyList<(SKPoint A, SKPoint B)> Dividers => _dividers;

    /// <summary>The field/button frames traced after the dividers.</summary>
    public IReadOnlyList<SKRect> Blocks => _blocks;

    /// <summary>Seconds until the window frame has been traced; <c>0</c> when there is no window.</summary>
    public float WindowDone => Window.IsEmpty ? 0f : WindowSeconds;

    /// <summary>Seconds until every rule has landed; <see cref="WindowDone"/> with no rules.</summary>
    public float DividersDone => _dividers.Count == 0
        ? WindowDone
        : RevealGates.StaggeredEnd(WindowDone + PhaseGapSeconds, _dividers.Count, DividerStaggerSeconds, DividerSeconds);

    /// <summary>Seconds until every field/button frame has resolved; <see cref="DividersDone"/> with no frames.</summary>
    public float BlocksDone => _blocks.Count == 0
        ? DividersDone
        : RevealGates.StaggeredEnd(DividersDone + PhaseGapSeconds, _blocks.Count, BlockStaggerSeconds, BlockSeconds);

    /// <summary>Seconds before the contents begin to appear.</summary>
    public float ContentStart => BlocksDone + FrameHoldSeconds;

    /// <summary>Seconds until the contents are fully shown.</summary>
    public float ContentDone => ContentStart + ContentSeconds;

    /// <summary>Seconds until the reveal is complete; <c>0</c> when there is nothing to reveal.</summary>
    public float Duration => !Window.IsEmpty || _dividers.Count > 0 || _blocks.Count > 0 ? ContentDone : 0f;

    /// <summary>A frame's own progress 0–1; out of range reads 0.</summary>
    public float BlockProgress(int index) =>
        index < 0 || index >= _blocks.Count ? 0f : RevealGates.Phase(Elapsed, RevealGates.StaggeredStart(DividersDone + PhaseGapSeconds, index, BlockStaggerSeconds), BlockSeconds);

    /// <summary>How far along the reveal is, 0–1.</summary>
    public float Progress => Duration <= 0 ? 1f : Math.Clamp(Elapsed / Duration, 0f, 1f);

    /// <summary>The window frame's trace time scaled by <paramref name="fraction"/>, clamped to 0–1.</summary>
    public float WindowSecondsAt(float fraction) => WindowSeconds * Math.Clamp(fraction, 0f, 1f);

    /// <summary>The window frame's own progress 0–1; 1 when there is no window.</summary>
    public float WindowProgress => Window.IsEmpty ? 1f : Math.Clamp(Elapsed / WindowSeconds, 0f, 1f);

    /// <summary>The <paramref name="index"/>th divider's own progress 0–1; out of range reads 0.</summary>
    public float DividerProgress(int index) =>
        index < 0 || index >= _dividers.Count ? 0f : RevealGates.Phase(Elapsed, RevealGates.StaggeredStart(WindowDone + PhaseGapSeconds, index, DividerStaggerSeconds), DividerSeconds);

    /// <summary>How far the contents have appeared, 0–1.</summary>
    public float ContentOpacity => RevealGates.ContentOpacity(Elapsed, Duration, ContentStart, ContentSeconds);

    /// <summary>How visible the traced rules and frames are, 0–1.</summary>
    public float LineOpacity => RevealGates.LineOpacity(Elapsed, Duration, ContentDone);

    /// <summary>How visible the surface's own border and dividers should be, 0–1.</summary>
    public float ChromeOpacity => RevealGates.ChromeOpacity(Elapsed, Duration, ContentStart);

    /// <summary>Starts tracing <paramref name="window"/>, then each of <paramref name="dividers"/> as a rule and each of <paramref name="blocks"/> as a frame — anything empty is skipped.</summary>
    public void Begin(SKRect window, IEnumerable<(SKPoint A, SKPoint B)> dividers, IEnumerable<SKRect> blocks)
    {
        ArgumentNullException.ThrowIfNull(dividers);
        ArgumentNullException.ThrowIfNull(blocks);
        // A window with no area becomes Empty, which makes WindowDone 0, so the first divider
        // starts at PhaseGapSeconds (0.25 s) instead of after the frame.
        Window = window.Width > 0 && window.Height > 0 ? window : SKRect.Empty;
        _dividers.Clear();
        // Zero-length dividers are dropped here so they never take a stagger slot or delay
        // DividersDone.
        foreach (var divider in dividers)
            if (divider.A != divider.B) _dividers.Add(divider);
        _blocks.Clear();
        // Blocks with no area are dropped for the same reason.
        foreach (var block in blocks)
            if (block.Width > 0 && block.Height > 0) _blocks.Add(block);
        // Begin always restarts from zero, even over a reveal that is still running.
        Elapsed = 0f;
        // Runs only if something survived filtering. With nothing held, Duration is 0 and Progress
        // reads 1 without any Update.
        IsRunning = !Window.IsEmpty || _dividers.Count > 0 || _blocks.Count > 0;
    }

    /// <summary>Re-aims the reveal at new geometry without restarting it. Returns false and changes nothing when the counts differ from what is held; <see cref="Elapsed"/> keeps counting.</summary>
    public bool Reaim(SKRect window, IReadOnlyList<(SKPoint A, SKPoint B)> dividers, IReadOnlyList<SKRect> blocks)
    {
        ArgumentNullException.ThrowIfNull(dividers);
        ArgumentNullException.ThrowIfNull(blocks);
        // The counts are compared with the held lists after Begin's filtering, not with the raw
        // inputs Begin was given. The check comes before any change, so a refused re-aim leaves
        // the old geometry in place.
        if (dividers.Count != _dividers.Count || blocks.Count != _blocks.Count) return false;
        Window = window.Width > 0 && window.Height > 0 ? window : SKRect.Empty;
        _dividers.Clear();
        // Unlike Begin, these lists are stored unfiltered, so equal counts keep each index on its
        // own stagger slot.
        _dividers.AddRange(dividers);
        _blocks.Clear();
        _blocks.AddRange(blocks);
        return true;
    }

    /// <summary>Tears everything down — the next draw draws nothing.</summary>
    public void Cancel()
    {
        // Clearing everything makes Duration 0, so Progress reads 1 and OnDraw returns early.
        Window = SKRect.Empty;
        _dividers.Clear();
        _blocks.Clear();
        Elapsed = 0f;
        IsRunning = false;
    }

    /// <inheritdoc />
    public override void Update(float deltaSeconds)
    {
        // The base update runs even when the reveal is idle.
        base.Update(deltaSeconds);
        if (!IsRunning) return;
        Elapsed += deltaSeconds * _speed;
        // Elapsed is clamped so the phase, opacity and progress values settle exactly on their end
        // values and stop changing.
        if (Elapsed >= Duration) { Elapsed = Duration; IsRunning = false; }
    }

    /// <summary>The window frame's edges to trace, in order, for <paramref name="progress"/> 0–1.</summary>
    public static IReadOnlyList<(SKPoint A, SKPoint B)> TraceWindow(SKRect rect, float progress) =>
        PenTrace.TraceFrame(rect, progress);

    /// <summary>The window frame's edges to trace with its corners rounded by <paramref name="radius"/>.</summary>
    public static IReadOnlyList<(SKPoint A, SKPoint B)> TraceWindow(SKRect rect, float progress, float radius) =>
        PenTrace.TraceFrame(rect, progress, radius);

    /// <summary>The <paramref name="index"/>th block's frame edges to trace for <paramref name="progress"/> 0–1, with <see cref="CornerRadius"/>. Empty outside <paramref name="index"/>'s range.</summary>
    public IReadOnlyList<(SKPoint A, SKPoint B)> BlockOutline(int index, float progress) =>
        index >= 0 && index < _blocks.Count ? PenTrace.TraceFrame(_blocks[index], progress, CornerRadius) : [];

    /// <summary>A divider's own line, traced for <paramref name="progress"/> 0–1.</summary>
    public static IReadOnlyList<(SKPoint A, SKPoint B)> TraceDivider(SKPoint a, SKPoint b, float progress) =>
        PenTrace.TraceLine(a, b, progress);

    /// <inheritdoc />
    protected override void OnDraw(SKCanvas canvas)
    {
        if (Window.IsEmpty && _dividers.Count == 0 && _blocks.Count == 0) return;
        // One paint, with LineOpacity applied once, is shared by the window, divider and block
        // strokes.
        using var paint = Stroke.Configure(new SKPaint(), LineOpacity);
        foreach (var (a, b) in TraceWindow(Window, WindowProgress, CornerRadius)) canvas.DrawLine(a, b, paint);
        // Each divider only draws once its own stagger delay has elapsed, so several
        // resolve one after another instead of all at once.
        for (var i = 0; i < _dividers.Count; i++)
        {
            var progress = DividerProgress(i);
            // Progress 0 means this divider's start has not come yet.
            if (progress <= 0) continue;
            var (a, b) = _dividers[i];
            foreach (var (da, db) in TraceDivider(a, b, progress)) canvas.DrawLine(da, db, paint);
        }
        for (var i = 0; i < _blocks.Count; i++)
        {
            var progress = BlockProgress(i);
            // Blocks start only after DividersDone plus the phase gap, so early on every block is
            // skipped here.
            if (progress <= 0) continue;
            foreach (var (a, b) in BlockOutline(i, progress)) canvas.DrawLine(a, b, paint);
        }
    }
}
