using Ixrito;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>The validation footer: its state drawn as text (error/warning counts), and the Run button.
/// <see cref="Expanded"/> reveals the clickable issue list; when there are no issues there's nothing to expand.
/// <see cref="RunRequested"/> is the footer's own action and stays distinct from <see cref="IssueSelected"/>,
/// which only reports the issue the user picked.</summary>
public sealed class WorkflowValidationFooter : Panel
{
    private const float RowHeight = 26f;

    /// <summary>The two resting heights: where the footer sits collapsed and expanded respectively. The
    /// Workflow page uses these values directly when they're fit (a spacious view); the split view owns a
    /// draggable divider between the canvas and the footer instead (docs/design/business-workflow.md §8d).</summary>
    public const float CollapsedHeight = 56f;
    public const float ExpandedHeight = 168f;

    public bool Expanded { get; set; }

    /// <summary>Guidance mode (docs/design/task-workflow-feedback.md §4): instead of a count, we name what's
    /// blocking Run directly. Defaults off, so existing callers are unaffected. While on, the summary and
    /// advisory stay empty and _reasonFull mirrors the first issue.</summary>
    private bool _guidance;

    public bool Guidance
    {
        get => _guidance;
        set
        {
            // Skipping an unchanged value avoids a needless Apply and Layout, which rebuild every
            // issue row.
            if (_guidance == value) return;
            _guidance = value;
            Apply();
            Layout();
        }
    }

    private bool _busy;

    /// <summary>A run is in flight (docs/design/task-execution-surface.md §3a). While on, Run is disabled and a
    /// Stop button appears on the row. Defaults off, so the Workflow page's footer behaves exactly as before
    /// unless its orchestrator opts in.</summary>
    public bool Busy
    {
        get => _busy;
        set
        {
            // Setting the same value is a no-op; a change re-derives Run/Stop enabled state and
            // re-places Stop and the toggle.
            if (_busy == value) return;
            _busy = value;
            Apply();
            Layout();
        }
    }

    /// <summary>What the footer wants the split's divider to let it be — the same two-state resting height
    /// the page hard-codes today. Only the split host consults this; standalone callers are unaffected.</summary>
    public float PreferredHeight => Expanded ? ExpandedHeight : CollapsedHeight;

    public event Action<WorkflowIssue>? IssueSelected;
    public event Action? RunRequested;

    /// <summary>Fires when a busy Run (docs/design/task-execution-surface.md §3) should be cancelled. Stop
    /// asks — the orchestrator owns the CancellationTokenSource and actually cancels.</summary>
    public event Action? RunStopRequested;

    private IReadOnlyList<WorkflowIssue> _issues = Array.Empty<WorkflowIssue>();
    public int ErrorCount => _issues.Count(i => i.Severity == WorkflowIssueSeverity.Error);
    public bool RunEnabledForTest => _run.IsEnabled;
    public Button RunButtonForTest => _run;
    public string SummaryForTest => _summary.Text;

    /// <summary>The warning tally, rendered calmly — warnings are the user's degrees of freedom here, not
    /// alarms. Empty in guidance mode, while busy, when there are errors, or when there are no warnings.</summary>
    public string AdvisoryForTest => _advisory.Text;

    /// <summary>The Stop button — hidden unless a run is in flight (<see cref="Busy"/>).</summary>
    public Button StopButtonForTest => _stop;

    private readonly Button _run = new() { Text = "Run" };

    /// <summary>Shown and enabled only while a run is in flight.</summary>
    private readonly Button _stop = new() { Text = "Stop", IsEnabled = false, Variant = ButtonVariant.Danger };

    private readonly Label _summary = new() { FontSize = 13 };
    private readonly Label _advisory = new() { FontSize = 12, Color = Theme.Current.Color.StatusNew };
    // One-liner reason, right of the summary, ellipsized to whatever width is left (ENHANCEMENTS.md #1).
    private readonly Label _reason = new() { FontSize = 11.5f };
    private string _reasonFull = "";
    private readonly Button _toggle = new() { Text = "Details", Variant = ButtonVariant.Ghost };
    private readonly ScrollView _scroll = new();
    private readonly StackPanel _rows = new() { Spacing = 4, Padding = 8, AutoSize = true, StretchCross = true };

    public WorkflowValidationFooter()
    {
        _scroll.Content = _rows;
        Children.Add(_run);
        Children.Add(_summary);
        Children.Add(_advisory);
        Children.Add(_reason);
        Children.Add(_toggle);
        Children.Add(_stop);
        Children.Add(_scroll);

        _run.Clicked += () => RunRequested?.Invoke();
        _stop.Clicked += () => RunStopRequested?.Invoke();
        _toggle.Clicked += () =>
        {
            // The toggle changes Expanded only; the footer's own height is left to the host, which
            // reads PreferredHeight.
            Expanded = !Expanded;
            // Relayout so the list reflows now.
            Layout();
        };
        // Apply runs once with the empty issue list so a fresh footer reads Ready with Run enabled
        // and Details disabled.
        Apply();
    }

    public void SetValidation(IReadOnlyList<WorkflowIssue> issues)
    {
        _issues = issues;
        Apply();
        Layout();
    }

    private void Apply()
    {
        int errors = ErrorCount;
        // Every issue that is not an Error counts as a warning, because the severity enum has
        // exactly two members.
        int warnings = _issues.Count - errors;

        // Run needs both zero errors and no run in flight; warnings alone never disable it.
        _run.IsEnabled = errors == 0 && !_busy;
        _stop.IsEnabled = _busy;
        // Take the first error rather than the first issue, so the reason names what actually
        // blocks Run even when a warning precedes it in the list; empty when there are no errors.
        _reasonFull = errors == 0 ? "" : _issues.First(i => i.Severity == WorkflowIssueSeverity.Error).Message;

        if (_guidance)
        {
            _advisory.Text = "";
            _summary.Text = "";
            // Guidance mode overrides the line above with the first issue of any severity, so a
            // lone warning is still named; the row list and toggle state are still rebuilt below.
            _reasonFull = _issues.Count > 0 ? _issues[0].Message : "";
        }

        // Warnings are the advisory's subject matter, and counting them as an alarm made guidance unusable
        // (docs/design/task-workflow-feedback.md §2). While busy the run is the subject, so the advisory
        // steps aside rather than competing with the activity line.
        _advisory.Text = _guidance || _busy || errors > 0 || warnings == 0
            ? ""
            : warnings == 1 ? "· 1 warning" : $"· {warnings} warnings";
        _summary.Text = _guidance ? "" : _busy
            ? "Running…"
            : (errors, warnings) switch
            {
                (0, _) => "Ready",
                (1, 0) => "1 error to fix",
                (var e, 0) => $"{e} errors to fix",
                (1, 1) => "1 error to fix · 1 warning",
                (var e, 1) => $"{e} errors to fix · 1 warning",
                (1, var w) => $"1 error to fix · {w} warnings",
                (var e, var w) => $"{e} errors to fix · {w} warnings",
            };
        _toggle.IsEnabled = _issues.Count > 0;

        // Rows are rebuilt from scratch on every Apply, so the handlers of old rows go away with
        // them and only the current issues can raise IssueSelected.
        _rows.Children.Clear();
        foreach (var issue in _issues)
        {
            var row = new Button
            {
                Text = issue.Message,
                Variant = ButtonVariant.Ghost,
                ContentAlignment = Alignment.Start,
                FontSize = 11.5f,
                Bounds = SKRect.Create(0, 0, 0, RowHeight),
            };
            // Capturing the loop variable is per-iteration in a C# foreach, so each row reports
            // its own issue.
            row.Clicked += () => IssueSelected?.Invoke(issue);
            _rows.Children.Add(row);
        }
    }

    public override void Layout()
    {
        float y = Bounds.Top + 12;

        _run.Bounds = SKRect.Create(Bounds.Left + 12, y, 72, 30);
        // Stop sits at the row's right edge while busy.
        const float stopWidth = 64;
        _stop.Bounds = _busy ? SKRect.Create(Bounds.Right - 12 - stopWidth, y, stopWidth, 30) : SKRect.Empty;
        const float toggleWidth = 76;
        // The toggle is clamped to the footer width minus both 12px margins, never below zero, so
        // a very narrow footer cannot get a negative width.
        float toggleWiggle = Math.Min(toggleWidth, Math.Max(0, Bounds.Width - 24));
        // While busy the toggle shifts left to make room for Stop.
        float toggleRight = Bounds.Right - 12 - (_busy ? stopWidth + 10 : 0);
        _toggle.Bounds = SKRect.Create(toggleRight - toggleWiggle, y, toggleWiggle, 30);

        const float runWidth = 72;
        // Text starts after the 12px margin, the 72px Run button and another 12px gap, so at 84+12
        // = 96px from the left edge.
        float summaryLeft = Bounds.Left + 12 + runWidth + 12;
        float reasonRight = toggleRight - toggleWiggle - 12;
        // The summary is capped at 140px and shrinks to zero when the toggle crowds it, which
        // frees the rest of the row for the reason.
        float summaryWiggle = Math.Min(140, Math.Max(0, reasonRight - summaryLeft));
        _summary.Bounds = SKRect.Create(summaryLeft, y + 6, summaryWiggle, 18);
        // The advisory text hugs the right side of the summary so it reads as the text continuing.
        float advisoryWiggle = 0;
        if (_advisory.Text.Length > 0)
        {
            using var font = Theme.Current.Typography.Font(_summary.FontSize);
            // The advisory is offset by the measured width of the summary text plus 6px, so it
            // starts right after the visible words rather than after the 140px slot.
            advisoryWiggle = font.MeasureText(_summary.Text) + 6;
        }
        _advisory.Bounds = _advisory.Text.Length == 0
            ? SKRect.Empty
            : SKRect.Create(summaryLeft + advisoryWiggle, y + 7, Math.Max(0, reasonRight - summaryLeft - advisoryWiggle), 18);
        float reasonWiggle = Math.Max(0, reasonRight - summaryLeft - summaryWiggle - 10);
        _reason.Bounds = _reasonFull.Length == 0
            ? SKRect.Empty
            : SKRect.Create(summaryLeft + summaryWiggle + 10, y + 6, reasonWiggle, 18);
        // The reason is re-ellipsized on every layout because its width depends on the footer
        // width and on whether Stop is showing.
        _reason.Text = Ellipsize(_reasonFull, reasonWiggle, _reason.FontSize);
        // 38 covers the 12px top inset, the 30px row of buttons minus a small overlap, and places
        // the issue list just below the row.
        y += 38;

        // The list only gets space when expanded, taking all height left below the row and never a
        // negative height.
        _scroll.Bounds = Expanded
            ? SKRect.Create(Bounds.Left, y, Bounds.Width, Math.Max(0, Bounds.Bottom - y))
            : SKRect.Empty;

        base.Layout();
    }

    /// <summary>Trims text with a trailing ellipsis so it fits the given width at the given font size.</summary>
    public static string Ellipsize(string text, float width, float fontSize)
    {
        // Null, empty or a non-positive width come back unchanged rather than as a bare ellipsis.
        if (string.IsNullOrEmpty(text) || width <= 0) return text;
        using var font = Theme.Current.Typography.Font(fontSize);
        if (font.MeasureText(text) <= width) return text;
        int low = 0, high = text.Length;
        while (low < high)
        {
            // Rounding mid up keeps the search moving when low and high differ by one, so the loop
            // always ends.
            var mid = (low + high + 1) / 2;
            // Finds the longest prefix that still fits together with the ellipsis; low ends as
            // that prefix length.
            if (font.MeasureText(string.Concat(text.AsSpan(0, mid), "…")) <= width) low = mid; else high = mid - 1;
        }
        // When not even one character fits beside it, the ellipsis alone is returned even if it
        // overflows.
        return low == 0 ? "…" : text.Substring(0, low) + "…";
    }

    /// <summary>One-liner reason shown on the row beside the Run button (ENHANCEMENTS.md #1).</summary>
    public string? RunReasonForTest => _reasonFull.Length == 0 ? null : _reasonFull;

    public IReadOnlyList<string> IssueLinesForTest
    {
        get
        {
            var result = new List<string>();
            foreach (var issue in _issues) result.Add(issue.Message);
            return result.AsReadOnly();
        }
    }
}
