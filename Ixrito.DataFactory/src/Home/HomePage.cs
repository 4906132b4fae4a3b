/*
 * Builds a read-only landing page: four status cards, an optional "needs attention" list, recent
 * runs as clickable buttons, and upcoming triggers. RefreshAsync loads a snapshot from the
 * service, resumes on the Ui dispatcher, rebuilds the dynamic rows, and then lays out. Layout
 * stacks the sections vertically, and the cards wrap to two per row when CollapseWidth is under
 * TwoColumnBelow. The only outputs are the OpenRunRequested and AllRunsRequested events. Children
 * are created dynamically and removed before each rebuild, so repeated refreshes do not pile up
 * controls.
 */
using SkiaSharp;
using Ixrito.Markup;
using Ixrito.DataFactory.Application.Home;

namespace Ixrito.DataFactory.Home;

/// <summary>
/// <para>The landing page — and one that draws no table and uses no grid. Home is for
/// <b>orientation</b> (status cards, what needs attention, recent runs, the triggers next to fire),
/// not inspection, so it needs no scrolling, sorting or selecting.</para>
/// <para>Pure read — changing anything happens on the page that changes it.</para>
/// </summary>
public sealed class HomePage : Panel, ICollapseAware
{
    private const float Pad = 20, CardH = 78, Gap = 12, RowH = 30, SectionGap = 22;

    /// <summary>
    /// Source of the HomeSnapshot; it receives the service reachability counts passed to
    /// RefreshAsync.
    /// </summary>
    private readonly HomeService _service;

    public HomeSnapshot? Snapshot { get; private set; }

    /// <summary>Whether the "needs attention" band above the recent runs currently shows.</summary>
    public bool ShowsNeedsAttention => _attention.Count > 0;
    /// <summary>
    /// Exactly four card slots are created in the constructor, and Layout positions these whatever
    /// the snapshot holds.
    /// </summary>
    private readonly List<(TextBlock label, TextBlock value, TextBlock note)> _cards = new();
    private readonly TextBlock _recentTitle = new() { FontSize = 11, Bold = true, Text = "RECENT RUNS" };
    private readonly TextBlock _upcomingTitle = new() { FontSize = 11, Bold = true, Text = "NEXT TO FIRE" };
    private readonly TextBlock _attentionTitle = new() { FontSize = 11, Bold = true, Text = "NEEDS ATTENTION" };
    private readonly List<Button> _recent = new();
    private readonly Button _allRuns = new() { Text = "All runs", Variant = ButtonVariant.Outline };
    private readonly List<TextBlock> _upcoming = new();
    private readonly List<InfoBar> _attention = new();

    /// <summary>Id of the run clicked in the recent-runs list.</summary>
    public event Action<string>? OpenRunRequested;
    public event Action? AllRunsRequested;

    private float _collapseWidth;

    /// <summary>
    /// Dispatcher that RefreshAsync switches to before it touches any control.
    /// </summary>
    public FrameDispatcher? Ui { get; set; }
    /// <summary>The width the layout runs at; falls back to the page's own width while unset.</summary>
    public float CollapseWidth { get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width; set => _collapseWidth = value; }

    private bool _loaded;
    public HomePage(HomeService service)
    {
        _service = service;
        for (int i = 0; i < 4; i++)
        {
            var label = new TextBlock { FontSize = 11, Bold = true };
            var value = new TextBlock { FontSize = 20 };
            var note = new TextBlock { FontSize = 12 };
            _cards.Add((label, value, note));
            Children.Add(label); Children.Add(value); Children.Add(note);
        }
        _allRuns.Clicked += () => AllRunsRequested?.Invoke();
        Children.Add(_allRuns);
        Children.Add(_recentTitle); Children.Add(_upcomingTitle); Children.Add(_attentionTitle);
    }

    public async Task RefreshAsync(int servicesReachable, int servicesTotal, CancellationToken ct = default)
    {
        var snapshot = await _service.LoadAsync(servicesReachable, servicesTotal, ct);
        // The snapshot may be loaded off the UI frame, so every change to controls comes after
        // this switch.
        await FrameSwitch.SwitchTo(Ui);
        Snapshot = snapshot;
        _loaded = true;

        for (int i = 0; i < _cards.Count; i++)
        {
            // A snapshot with fewer than four cards leaves the extra slots with a blank label and
            // note and a "—" value, and cards beyond the fourth are ignored.
            var card = i < snapshot.Cards.Count ? snapshot.Cards[i] : null;
            _cards[i].label.Text = card?.Label ?? "";
            _cards[i].value.Text = card?.Value ?? "—";
            _cards[i].note.Text = card?.Note ?? "";
        }

        foreach (var b in _recent) Children.Remove(b);
        _recent.Clear();
        foreach (var run in snapshot.RecentRuns)
        {
            var b = new Button { Text = Describe(run), Variant = ButtonVariant.Outline };
            // The lambda captures this iteration's run, so each button reports its own run Id.
            b.Clicked += () => OpenRunRequested?.Invoke(run.Id);
            _recent.Add(b);
            Children.Add(b);
        }

        // Each line is "id, next fire as dd MMM HH:mm, recurrence", with "—" when the trigger has
        // no next fire time.
        Rebuild(_upcoming, snapshot.Upcoming.Select(t => $"{t.Id}   {t.NextFire?.ToString("dd MMM HH:mm") ?? "—"}   {t.Recurrence}"));

        foreach (var bar in _attention) Children.Remove(bar);
        _attention.Clear();
        foreach (var a in snapshot.NeedsAttention)
        {
            var bar = new InfoBar
            {
                Severity = a.Severity == Application.Alerts.AlertSeverity.Error
                    ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                Title = a.Title,
                Message = a.Why,
                IsClosable = false,
                WrapMessage = true,
            };
            _attention.Add(bar);
            Children.Add(bar);
        }

        Layout();
    }

    /// <summary>
    /// Detaches the previous rows from Children before replacing them with one 12.5-pt TextBlock
    /// per line.
    /// </summary>
    private void Rebuild(List<TextBlock> rows, IEnumerable<string> lines)
    {
        foreach (var r in rows) Children.Remove(r);
        rows.Clear();
        foreach (var line in lines)
        {
            var t = new TextBlock { FontSize = 12.5f, Text = line };
            rows.Add(t);
            Children.Add(t);
        }
    }

    /// <summary>
    /// Minutes are not wrapped into hours: 75 s gives "1m 15s", and 3725 s gives "62m 05s". A run
    /// with no Duration shows only the pipeline, state and start time.
    /// </summary>
    private static string Describe(Application.Monitoring.RunSummary run) =>
        $"{run.PipelineId}   {run.State}   {run.Started:dd MMM HH:mm}" +
        (run.Duration is { } d ? $"   {(int)d.TotalMinutes}m {d.Seconds:00}s" : "");

    /// <summary>Below this the four status cards stop fitting one row and go to two rows of two.</summary>
    public const float TwoColumnBelow = 900;

    public override void Layout()
    {
        float x = Bounds.Left + Pad;
        float inner = Math.Max(0, Bounds.Width - Pad * 2);
        float y = Bounds.Top + Pad;

        // CollapseWidth, not Bounds.Width, picks the column count, so a host can force two
        // columns. At an inner width of 960 with four per row, cardW = (960 − 36) / 4 = 231; at
        // 760 with two per row, it is (760 − 12) / 2 = 374.
        int perRow = CollapseWidth < TwoColumnBelow ? 2 : 4;
        float cardW = Math.Max(0, (inner - Gap * (perRow - 1)) / perRow);
        for (int i = 0; i < _cards.Count; i++)
        {
            int col = i % perRow, row = i / perRow;
            float cx = x + col * (cardW + Gap), cy = y + row * (CardH + Gap);
            _cards[i].label.Arrange(SKRect.Create(cx, cy + 10, cardW, 14));
            _cards[i].value.Arrange(SKRect.Create(cx, cy + 28, cardW, 26));
            _cards[i].note.Arrange(SKRect.Create(cx, cy + 54, cardW, 16));
        }
        // This advances by the card rows actually used plus SectionGap, minus the trailing Gap.
        // Two rows of two give 2 × 90 + 22 − 12 = 190.
        y += (CardH + Gap) * MathF.Ceiling((float)_cards.Count / perRow) + SectionGap - Gap;

        // With no alerts, the heading is collapsed to an empty rect and the recent-runs section
        // moves up into that space.
        if (_attention.Count > 0)
        {
            _attentionTitle.Arrange(SKRect.Create(x, y, inner, 16));
            y += Pad;
            foreach (var bar in _attention)
            {
                float h = bar.MeasuredHeight(inner);
                bar.Arrange(SKRect.Create(x, y, inner, h));
                y += h + 6;
            }
            y += 16;
        }
        else _attentionTitle.Arrange(SKRect.Empty);

        _recentTitle.Arrange(SKRect.Create(x, y, inner, 16));
        // The 90-wide "All runs" button is right-aligned on the heading line and lifted 4 px so
        // its 24 px height straddles the 16 px title.
        _allRuns.Arrange(SKRect.Create(x + inner - 90, y - 4, 90, 24));
        y += Pad;
        foreach (var b in _recent) { b.Arrange(SKRect.Create(x, y, inner, RowH)); y += RowH; }
        y += SectionGap;

        _upcomingTitle.Arrange(SKRect.Create(x, y, inner, 16));
        y += Pad;
        foreach (var t in _upcoming) { t.Arrange(SKRect.Create(x, y, inner, RowH)); y += RowH; }

        base.Layout();
    }
}
