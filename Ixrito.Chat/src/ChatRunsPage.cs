using SkiaSharp;
using Ixrito.Markup;

namespace Ixrito.Chat;

/// <summary>
/// The Runs page: a "Runs" header whose action is the <strong>Schedule</strong> control, a filter strip,
/// a health line of runners, and the body laid out in <see cref="RunRowView"/>s: Active on top, History
/// below, or one empty card when nothing is Active.
/// </summary>
public sealed class ChatRunsPage : Panel
{
    private readonly StackPanel _health = new() { Orientation = Orientation.Horizontal, Spacing = 14, AutoSize = true };
    private readonly StackPanel _filters = new() { Orientation = Orientation.Horizontal, Spacing = 10, AutoSize = true };
    private readonly StackPanel _rows = new() { Spacing = 10, AutoSize = true, StretchCross = true, Padding = 12 };
    private readonly Panel _filterStrip = new();
    private readonly Panel _footStrip = new();

    private readonly MainViewFrame _frame;

    private IReadOnlyList<ChatRunnerHealthRow> _runners = Array.Empty<ChatRunnerHealthRow>();
    private readonly Dictionary<string, Button> _filterButtons = new();
    private IReadOnlyList<ChatRunRow> _allRuns = Array.Empty<ChatRunRow>();
    private string _countLine = "";
    private string _shownCount = "";

    public event Action<string>? StopRequested;
    public event Action<string>? RetryRequested;
    public event Action? ScheduleRequested;
    public event Action<string>? OpenSessionRequested;

    public ChatRunFilter Filter { get; private set; } = ChatRunFilter.None;

    public MainViewFrame Frame => _frame;
    public Button ScheduleButtonForTest => _frame.PrimaryButton!;
    public SKRect CountBoundsForTest =>
        _frame.Frame.Component("header")?.Component?.Find<Label>("countsLabel")?.Bounds ?? SKRect.Empty;
    public string CountTextForTest =>
        _frame.Frame.Component("header")?.Component?.Find<Label>("countsLabel")?.Text ?? "";

    /// <summary>The ScrollView the body lives in.</summary>
    private readonly ScrollView _scroll;
    /// <summary>
    /// Whether new rows render with their activity expanded.
    /// </summary>
    public bool ExpandActivityWhileRunning { get; set; } = true;

    public TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>Accessibility toggle forwarded to each run row. See <see cref="RunRowView.ReduceMotion"/>.</summary>
    public bool ReduceMotion { get; set; }

    public ChatRunsPage()
    {
        _scroll = new ScrollView { Content = _rows };
        _filterStrip.Children.Add(_filters);
        foreach (var dimension in new[] { "Agent", "Project", "Runner" })
        {
            var button = new Button
            {
                Text = ChatRunFilter.Caption(dimension, null),
                Variant = ButtonVariant.SecondaryAccent,
                Bounds = SKRect.Create(0, 0, 118, 30)
            };
            // The lambda captures this iteration's dimension and button, so each button opens its
            // own menu under itself.
            button.Clicked += () => OpenFilterMenu(dimension, button);
            _filterButtons[dimension] = button;
            _filters.Children.Add(button);
        }
        _frame = MainViewFrame.Build(_scroll, _footStrip, _filterStrip);
        _frame.PrimaryInvoked += () => ScheduleRequested?.Invoke();
        _frame.NoBlade();
        // Until SetRuns supplies a count line, the header shows an empty count.
        ShowHeader();
        Children.Add(_frame.Root);
        // The health line is a direct child rather than part of the header, and Layout places it
        // level with the title.
        Children.Add(_health);
    }

    private void ShowHeader() => _frame.ShowHeader("Runs", _shownCount, "Schedule a run");


    /// <summary>The runners this page reports - name plus its state.</summary>
    public void SetHealth(IReadOnlyList<ChatRunnerHealthRow> runners)
    {
        _runners = runners;
        BuildHealth();
    }

    private void BuildHealth()
    {
        _health.Children.Clear();
        // A state-colored dot, the runner's name and its state, per runner.
        foreach (var runner in _runners)
            _health.Children.Add(new RunnerChip(runner)
                { Bounds = SKRect.Create(0, 0, RunnerChip.WidthOf(runner), 18) });
    }

    /// <summary>The Active card's two lines. With no runner down it reads "Nothing is running."; with
    /// one or more down it reads "Nothing is running, because nothing can." over the runners that are
    /// down, followed by the ones still idle and available, if any. Exposed for tests.</summary>
    public (string Headline, string Detail) EmptyActiveText
    {
        get
        {
            var down = _runners.Where(r => !r.Up).Select(r => r.DisplayName).ToList();
            if (down.Count == 0)
                return ("Nothing is running.", "No agent has work in flight right now.");
            var up = _runners.Where(r => r.Up).Select(r => r.DisplayName).ToList();
            // With two runners down, e.g. A and B, this reads "Agents assigned to the A and B will
            // start when they come back."
            var detail = $"Agents assigned to the {Join(down)} will start when {(down.Count == 1 ? "it comes" : "they come")} back.";
            if (up.Count > 0)
                detail += $" The {Join(up)} {(up.Count == 1 ? "is" : "are")} idle and available.";
            return ("Nothing is running, because nothing can.", detail);
        }
    }

    /// <summary>
    /// Three names ["A","B","C"] join as "A, B and C"; a single name is returned as is.
    /// </summary>
    private static string Join(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
    };

    private void OpenFilterMenu(string dimension, Button anchor)
    {
        var scene = Scene;
        // With no scene attached there is nowhere to open the menu, so the click does nothing.
        if (scene is null) return;
        IEnumerable<string> values = dimension switch
        {
            "Agent" => _allRuns.Select(r => r.AgentName),
            "Runner" => _allRuns.Select(r => r.Runner),
            _ => _allRuns.Where(r => r.OriginIsSession).Select(r => r.Origin.Split(' ')[0])
        };
        // Empty values are dropped, duplicates are merged and the rest are sorted, so the menu
        // lists each choice once.
        var distinct = values.Where(v => v.Length > 0).Distinct().OrderBy(v => v).ToList();
        // "Any" is always the first entry and clears only this dimension's filter.
        var items = new List<MenuItem> { new() { Text = "Any" } };
        items[0].Clicked += () => SetFilter(dimension, null);
        foreach (var v in distinct)
        {
            var value = v;
            var item = new MenuItem { Text = value };
            item.Clicked += () => SetFilter(dimension, value);
            items.Add(item);
        }
        scene.OpenContextMenu(items, new SKPoint(anchor.Bounds.Left, anchor.Bounds.Bottom + 4));
    }

    /// <summary>Clears all filters.</summary>
    public void ClearFilters()
    {
        Filter = ChatRunFilter.None;
        foreach (var (dim, b) in _filterButtons) b.Text = ChatRunFilter.Caption(dim, null);
        Rebuild();
    }

    private void SetFilter(string dimension, string? value)
    {
        Filter = dimension switch
        {
            "Agent" => Filter with { Agent = value },
            "Project" => Filter with { Project = value },
            _ => Filter with { Runner = value }
        };
        _filterButtons[dimension].Text = ChatRunFilter.Caption(dimension, value);
        Rebuild();
    }

    /// <summary>The filter buttons, by dimension. Exposed for tests.</summary>
    public IReadOnlyDictionary<string, Button> FilterButtonsForTest => _filterButtons;

    /// <summary>Sets the run rows and the header's count line; the current filter applies.</summary>
    public void SetRuns(IReadOnlyList<ChatRunRow> runs, string countLine)
    {
        _allRuns = runs;
        _countLine = countLine;
        Rebuild();
    }

    private void Rebuild()
    {
        var filtered = Filter.Apply(_allRuns);
        // With any filter set, the caller's count line is replaced by "shown of total", e.g. "3 of
        // 12 runs". Clearing the filters restores the caller's own line.
        var countLine = Filter.IsEmpty ? _countLine : $"{filtered.Count} of {_allRuns.Count} runs";
        SetRunsCore(filtered, countLine);
    }

    private void SetRunsCore(IReadOnlyList<ChatRunRow> runs, string countLine)
    {
        // This must be stored before ShowHeader, which reads it.
        _shownCount = countLine;
        ShowHeader();
        _rows.Children.Clear();
        // Only Running rows go to Active. Every other outcome goes to History, and both keep the
        // order they were given in.
        var active = runs.Where(r => r.Outcome == ChatRunOutcome.Running).ToList();
        var history = runs.Where(r => r.Outcome != ChatRunOutcome.Running).ToList();
        // The Active label is always present, with its count even when it is zero.
        _rows.Children.Add(SectionLabel($"ACTIVE  {active.Count}"));
        if (active.Count > 0)
        {
            foreach (var run in active) _rows.Children.Add(Row(run));
        }
        else
        {
            // The card text is read at rebuild time. SetHealth alone does not rebuild, so the card
            // reflects the runners known at the last SetRuns or filter change.
            var (headline, detail) = EmptyActiveText;
            // The card is kept in a field so the test accessor can tell whether it is still
            // mounted after a later rebuild.
            _rows.Children.Add(_emptyActive = new EmptyActiveCard(headline, detail)
                { Bounds = SKRect.Create(0, 0, 0, 86) });
        }
        // The History label appears only when at least one non-running run remains after
        // filtering.
        if (history.Count > 0)
        {
            _rows.Children.Add(SectionLabel("HISTORY"));
            foreach (var run in history) _rows.Children.Add(Row(run));
        }
    }

    private EmptyActiveCard? _emptyActive;

    /// <summary>The runners the health line reports. Exposed for tests.</summary>
    public IReadOnlyList<ChatRunnerHealthRow> HealthForTest => _runners;
    /// <summary>The single health chip's bounds, or empty unless exactly one chip is shown.</summary>
    public SKRect HealthChipBoundsForTest =>
        _health.Children.Count == 1 ? _health.Children[0].Bounds : SKRect.Empty;

    /// <summary>The strip container's bounds.</summary>
    public SKRect HealthStripForTest => _health.Bounds;

    /// <summary>The drawn run rows in order. Exposed for tests.</summary>
    public IReadOnlyList<RunRowView> RowsForTest
    {
        get
        {
            var rows = new List<RunRowView>();
            rows.AddRange(_rows.Children.OfType<RunRowView>());
            return rows.AsReadOnly();
        }
    }

    /// <summary>The section labels' text, in order. Exposed for tests.</summary>
    public IReadOnlyList<string> SectionLabelsForTest
    {
        get
        {
            var labels = new List<string>();
            labels.AddRange(_rows.Children.OfType<TextBlock>().Select(t => t.Text));
            return labels.AsReadOnly();
        }
    }

    /// <summary>The empty Active card's (headline, detail) while it is mounted; null otherwise.
    /// Exposed for tests.</summary>
    public (string Headline, string Detail)? EmptyActiveCardForTest =>
        _rows.Children.Contains(_emptyActive) && _emptyActive is not null
            ? (_emptyActive.Headline, _emptyActive.Detail)
            : null;

    private static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Color = Theme.Current.Color.TextMuted,
        Bounds = SKRect.Create(0, 0, 0, 16)
    };

    private RunRowView Row(ChatRunRow run)
    {
        // Clock, ExpandActivityWhileRunning and ReduceMotion are read when the row is built.
        // Changing them affects only rows made by the next rebuild.
        var row = new RunRowView(run, Clock, ExpandActivityWhileRunning) { ReduceMotion = ReduceMotion };
        // The handlers forward the id of the run this row was built for.
        row.StopRequested += () => StopRequested?.Invoke(run.Id);
        row.RetryRequested += () => RetryRequested?.Invoke(run.Id);
        row.OpenSessionRequested += () => OpenSessionRequested?.Invoke(run.Id);
        return row;
    }

    public override void Layout()
    {
        // The width goes to the frame before Arrange. LayoutHealth runs after Arrange because it
        // reads the arranged header, title and button bounds.
        _frame.Frame.ApplyWidth(Bounds.Width);
        _frame.Root.Arrange(Bounds);
        var strip = _filterStrip.Bounds;
        if (strip.Width > 0)
            _filters.Bounds = SKRect.Create(strip.Left + 12, strip.MidY - 15, Math.Min(400f, Math.Max(0f, strip.Width - 24)), 30);
        LayoutHealth();
        base.Layout();
    }

    // The health line sits level with the header's title, right-aligned against the Schedule button
    // (or the header's right edge); chips that don't fit between the title and that edge are hidden.
    private void LayoutHealth()
    {
        var header = _frame.Frame.Element("header")?.Bounds ?? SKRect.Empty;
        var title = _frame.Frame.Component("header")?.Component?.Find<Label>("titleLabel");
        if (header.Width <= 0 || title is null)
        {
            _health.Bounds = SKRect.Empty;
            return;
        }
        var titleRight = title.Bounds.Left + TitleWidth(title);
        var schedule = _frame.PrimaryButton;
        // The Schedule button bounds the line only when it is visible, has been laid out and sits
        // on the same row as the title. Otherwise the header's own right edge is the limit.
        var right = schedule is not null && schedule.IsVisible && schedule.Bounds.Width > 0 && schedule.Bounds.Top < title.Bounds.Bottom
            ? schedule.Bounds.Left - 16
            : header.Right - 16;
        // This keeps a 16 gap after the title. Clamping at zero means a crowded header hides every
        // chip rather than producing a negative room.
        var room = Math.Max(0f, right - (titleRight + 16));
        float width = 0;
        var overflow = false;
        foreach (var chip in _health.Children)
        {
            var next = width + (width > 0 ? _health.Spacing : 0) + chip.Bounds.Width;
            // Overflow is sticky. Once one chip fails to fit, every later chip is hidden too, even
            // a narrower one, so the line always shows an unbroken leading run of runners in their
            // given order. With room 200, spacing 14 and chips of width 90, 90 and 40, the second
            // chip ends at 194 and fits; the third would end at 248, so it is hidden.
            overflow |= next > room;
            chip.IsVisible = !overflow;
            if (!overflow) width = next;
        }
        // The strip is right-aligned: it starts at the right edge minus the width actually used by
        // the visible chips, and it is vertically centered on the title in an 18-high box.
        _health.Bounds = SKRect.Create(right - width, title.Bounds.MidY - 9, width, 18);
        _health.IsVisible = width > 0;
    }

    private static float TitleWidth(Label title)
    {
        using var font = Theme.Current.Typography.Font(title.FontSize);
        // The measured text is capped at the label's laid-out width, so a title narrower than its
        // text still leaves the health line its share of the room.
        return Math.Min(title.Bounds.Width, font.MeasureText(title.Text ?? ""));
    }

    /// <summary>One runner in the health line: a state-colored dot, the runner's name in the surface's
    /// default text token, then its state text.</summary>
    private sealed class RunnerChip(ChatRunnerHealthRow runner) : UiElement
    {
        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var font = Theme.Current.Typography.Font(11.5f);
            var y = Bounds.MidY;
            // state-colored dot, its name in the default text token, then the state text in muted or fail color.
            using (var dot = new SKPaint { IsAntialias = true, Color = runner.Up ? theme.Color.StatusPassText : theme.Color.StatusFail, Style = SKPaintStyle.Fill })
                canvas.DrawCircle(Bounds.Left + 3.5f, y, 3.5f, dot);
            using (var namePaint = new SKPaint { IsAntialias = true, Color = theme.Color.Text })
            {
                var namePaintX = Bounds.Left + 13;
                canvas.DrawText(runner.DisplayName, namePaintX, y + 4, font, namePaint);
                var nameWidth = font.MeasureText(runner.DisplayName);
                using var statePaint = new SKPaint { IsAntialias = true, Color = runner.Up ? theme.Color.TextMuted : theme.Color.StatusFail };
                canvas.DrawText(runner.State, namePaintX + nameWidth + 6, y + 4, font, statePaint);
            }
        }

        /// <summary>The chip's width: the dot + gap + the runner name + gap + state text width.</summary>
        public static float WidthOf(ChatRunnerHealthRow runner)
        {
            using var font = Theme.Current.Typography.Font(11.5f);
            return 13 + font.MeasureText(runner.DisplayName) + 6 + font.MeasureText(runner.State);
        }
    }

    /// <summary>Ruled empty state: headline + a quiet detail line.</summary>
    private sealed class EmptyActiveCard(string headline, string detail) : UiElement
    {
        public string Headline { get; } = headline;
        public string Detail { get; } = detail;

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var dash = SKPathEffect.CreateDash([4, 4], 0);
            using var stroke = new SKPaint
            {
                IsAntialias = true,
                Color = theme.Color.Border,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                PathEffect = dash
            };
            canvas.DrawRoundRect(Bounds, 8, 8, stroke);
            using var headFont = theme.Typography.Font(13);
            using var detailFont = theme.Typography.Font(11.5f);
            using var headPaint = new SKPaint { IsAntialias = true, Color = theme.Color.TextMuted };
            using var detailPaint = new SKPaint { IsAntialias = true, Color = theme.Color.TextDisabled };
            var midY = Bounds.MidY;
            canvas.DrawText(Headline, Bounds.MidX - headFont.MeasureText(Headline) / 2, midY - 4, headFont, headPaint);
            // the second line stays inside the card: clip it at the card's inner width, with an ellipsis,
            // rather than letting a long runner list run off the edge.
            var detailText = Detail;
            // This trims one character at a time until the text fits the card width minus 24 of
            // inner margin. Empty text ends the loop, so a zero or negative width draws an empty
            // line.
            while (detailText.Length > 0 && detailFont.MeasureText(detailText) > Bounds.Width - 24)
                detailText = detailText[..^1];
            // This applies only when something was cut: the last surviving character is swapped
            // for the ellipsis. For example, "abcdef" trimmed to "abcd" draws as "abc…". A single
            // surviving character is left without an ellipsis.
            if (detailText.Length < Detail.Length && detailText.Length > 1)
                detailText = detailText[..^1] + "…";
            canvas.DrawText(detailText, Bounds.MidX - detailFont.MeasureText(detailText) / 2, midY + 18, detailFont, detailPaint);
        }
    }
}
