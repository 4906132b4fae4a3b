/*
 * Shows one run read-only inside a RecordFormFrame, with a facts card and a failure card side by
 * side in a three-column body. Show sets Run, the crumbs, the header, the fact rows, the failure
 * card's visibility and the command set, then lays out. Frame commands are dispatched against Run
 * to RerunRequested or LogsRequested. Layout hands the frame either the collapse width or the
 * page's own width.
 */
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Monitoring;

/// <summary>One run, drilled into. A run is read-only; "Re-run from failed" is offered
/// on a failed run, the rest is status and diagnosis read back.</summary>
public sealed class RunDetailPage : Grid, ICollapseAware
{
    /// <summary>
    /// These names link ShowCommands to the CommandInvoked handler, so both must use the same
    /// strings.
    /// </summary>
    public const string RerunCommand = "rerun";
    public const string LogsCommand = "logs";

    private readonly Grid _body = new()
    {
        ColumnSpacing = 12f,
        RowSpacing = 12f
    };

    private readonly RecordFormFrame _frame;
    private readonly Card _facts = new() { Padding = 16f };
    private readonly Card _failure = new() { Padding = 16f };
    private readonly StackPanel _factsStack = new() { Spacing = 8, StretchCross = true };
    private readonly StackPanel _failureStack = new() { Spacing = 8, StretchCross = true };
    private readonly KeyValueGrid _factRows = new() { IsReadOnly = true };
    private readonly TextBlock _progress = new() { FontSize = 12.5f };
    private readonly InfoBar _error = new()
    {
        Severity = InfoBarSeverity.Error, Title = "This run failed", IsClosable = false,
        IsOpen = false, WrapMessage = true
    };

    public float CollapseWidth { get; set; }
    public event Action? BackRequested;
    public event Action<RunSummary>? RerunRequested;
    public event Action<RunSummary>? LogsRequested;

    public RunSummary? Run { get; private set; }

    public IReadOnlyList<string> Crumbs => _frame.Crumbs?.Items ?? [];
    public string Progress => _progress.Text;
    /// <summary>
    /// False when no run has been shown.
    /// </summary>
    public bool ShowsFailureDetail => Run?.ShowsProgressDetail ?? false;
    public RecordFormFrame Frame => _frame;

    /// <summary>The Run card's facts, top to bottom.</summary>
    public IReadOnlyList<(string Key, string Value)> Facts =>
        _factRows.Rows.Select(r => (r.Key, r.Value)).ToList();

    /// <summary>Section titles and bounds, top to bottom.</summary>
    public IReadOnlyList<(string Title, SKRect Bounds, bool Visible)> Sections =>
    [
        ("Run", _facts.Bounds, _facts.IsVisible),
        ("Failure", _failure.Bounds, _failure.IsVisible)
    ];

    public RunDetailPage()
    {
        _factsStack.Children.Add(Title("Run"));
        _factsStack.Children.Add(_factRows);
        _facts.Children.Add(_factsStack);

        _failureStack.Children.Add(Title("Failure"));
        _failureStack.Children.Add(_progress);
        _failureStack.Children.Add(_error);
        _failure.Children.Add(_failureStack);

        _body.Rows.Add(GridLength.Star(1));
        // Three equal columns hold facts in column 0 and failure in column 1, leaving the third
        // empty.
        _body.Columns.AddRange([GridLength.Star(1), GridLength.Star(1), GridLength.Star(1)]);
        _body.Add(_facts, 0, 0);
        _body.Add(_failure, 0, 1);

        // Tabs, read-only mode and footer are set once here, and Show only changes values.
        _frame = RecordFormFrame.Build(_body);
        _frame.ShowTabs(["Run"]);
        _frame.ReadOnly();
        _frame.ShowFooter("A run is a record of what happened — it cannot be edited.", false);

        _frame.BackRequested += () => BackRequested?.Invoke();
        _frame.CommandInvoked += name =>
        {
            // Commands that arrive before any Show are ignored.
            if (Run is not { } run) return;
            // Re-run is checked again against the run, so a re-run command on a run that did not
            // fail does nothing.
            if (name == RerunCommand && run.ShowsProgressDetail) RerunRequested?.Invoke(run);
            else if (name == LogsCommand) LogsRequested?.Invoke(run);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
    }

    public override void Layout()
    {
        // A zero collapse width falls back to the page's own width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    /// <summary>Fill the page from a run. A second run of a warm page writes values, not controls.</summary>
    public void Show(RunSummary run)
    {
        ArgumentNullException.ThrowIfNull(run);
        Run = run;

        _frame.ShowCrumbs(["Monitoring", "Runs", run.PipelineId]);
        _frame.ShowHeader(run.Id, run.PipelineId, run.State.ToString());

        var failed = run.ShowsProgressDetail;
        _progress.Text = failed
            ? $"Stopped at activity {run.ActivitiesDone + 1} of {run.ActivitiesTotal}"
            : "";
        _error.IsOpen = failed;
        // When Error is null the message is set to empty.
        _error.Message = run.Error ?? "";
        // A run that did not fail has no failure section at all — not an empty one.
        _failure.IsVisible = failed;

        _factRows.SetRows(new (string, string)[]
        {
            ("Pipeline", run.PipelineId),
            ("State", run.State.ToString()),
            ("Started", run.Started.ToString("dd MMM HH:mm")),
            ("Ended", run.Ended?.ToString("dd MMM HH:mm") ?? "—"),
            ("Duration", run.Duration is { } d ? Format(d) : "still running"),
            ("Rows moved", run.RowsMoved.ToString("N0")),
            ("Activities", $"{run.ActivitiesDone} of {run.ActivitiesTotal}")
        }.Select(f => new KeyValueGrid.Row { Key = f.Item1, Value = f.Item2, Locked = true }));

        // Re-run only on a failed run; logs on any run.
        _frame.ShowCommands(failed
            ? [(RerunCommand, "Re-run from failed", true), (LogsCommand, "Logs", true)]
            : [(LogsCommand, "Logs", true)]);

        Layout();
    }

    private static Label Title(string text) => new() { Text = text, FontSize = 13f, Bold = true, Bounds = SKRect.Create(0, 0, 0, 18) };

    /// <summary>
    /// Unlike the monitoring grid's format, this one never shows hours: 125 seconds gives "2m 05s"
    /// and 65 minutes gives "65m 00s".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}m {t.Seconds:00}s" : $"{t.Seconds}s";
}
