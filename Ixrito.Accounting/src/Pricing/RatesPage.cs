/*
 * Lists tariffs in a grid whose Rate column and blade are evaluated on the date supplied at
 * construction. The selected tariff's in-force rate, version history and provenance are shown in
 * the blade. The data flow follows the charge-code roster: a search raises FilterChanged, then
 * RequeryAsync loads rows for the search text and passes them to Show, which restores the
 * selection by Code and rebinds the blade. The page has no primary button. New version and
 * End-date do no work here: they only raise events carrying the selected tariff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

namespace Ixrito.Accounting.Pricing;

/// <summary>Tariffs — a shell content page (List mode, blade). New version and End-date are raised for the shell to handle.</summary>
public sealed class RatesPage : Grid, ICollapseAware
{
    /// <summary>
    /// These names must match between the actions built in BindDetail and the dispatch in
    /// OnActionInvoked.
    /// </summary>
    public const string NewVersionCommand = "newVersion";
    public const string EndDateCommand = "endDate";

    private readonly RateService _service;
    /// <summary>
    /// Fixed at construction. The grid's Rate column and BindDetail both evaluate tariffs on this
    /// date, so a page kept open keeps the date it was built with.
    /// </summary>
    private readonly DateOnly _today;
    private readonly MainViewFrame _frame;
    private string? _headerCount;
    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SkiaSharp.SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth { get; set; }

    public event Action<Tariff>? NewVersionRequested;
    public event Action<Tariff>? EndDateRequested;

    /// <summary>The search text changed; the shell runs the requery.</summary>
    public event Action? FilterChanged;

    /// <summary>The selected tariff changed; the shell collapses the main blade.</summary>
    public event Action? SelectionChanged;

    public RatesPage(RateService service, DateOnly today)
    {
        _service = service;
        _today = today;
        _filterStrip.Search.Placeholder = "Search rates…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();
        // The Rate column uses the version in force on today. A rate of 12.5 with unit "hour"
        // shows as "12.50/hour", and a tariff with no version in force shows as "—".
        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "code", Header = "Code", Width = GridLength.Pixels(110), ValueSelector = o => ((Tariff)o).Code },
            new DataGridColumn { Id = "name", Header = "Name", ValueSelector = o => ((Tariff)o).Name },
            new DataGridColumn { Id = "who", Header = "Applies to", Width = GridLength.Pixels(180), ValueSelector = o => ((Tariff)o).OrganizationName ?? "Standard" },
            new DataGridColumn { Id = "rate", Header = "Rate", Width = GridLength.Pixels(110), ValueSelector = o => ((Tariff)o).On(today) is { } current ? $"{current.Rate:N2}/{current.Unit}" : "—" },
        ]);
        _grid.SelectionChanged += _ => { BindDetail(); SelectionChanged?.Invoke(); };
        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip));

        _foot.Grid = _grid;
        // Tariffs are not created from this page, so the frame's primary button is hidden.
        _frame.HidePrimary();
        _frame.ActionInvoked += OnActionInvoked;

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        BindDetail();
    }

    public override void Layout()
    {
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        if (_frame.FitRows()) base.Layout();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    /// <summary>Fetch the roster for the current filter; the shell retains this task.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        var rows = await _service.RosterAsync(_filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    /// <summary>The selected tariff, for the shell's action handlers.</summary>
    public Tariff? Selected => _grid.SelectedItem as Tariff;

    /// <summary>
    /// The tariff's own explanation of which rate applies on today, or empty when nothing is
    /// selected. It fills the "Why this rate" notice.
    /// </summary>
    public string Provenance { get; private set; } = "";

    /// <summary>Render the page from its on-demand roster.</summary>
    public void Show(IReadOnlyList<Tariff> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _headerCount = Plural(rows.Count);
        // The selection is restored by Code. If several rows share that Code, FirstOrDefault picks
        // the first of them.
        var keep = Selected?.Code;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(t => t.Code == keep);
        _grid.EmptyMessage = ListEmptyState.Sentence("tariffs", _filterStrip.Search.Text,
            null, "No tariffs yet. A tariff prices a charge code; until one exists, lines on that code are rated by hand.");
        _grid.FilteredEmptyMessage = "No tariff matches the column filters.";
        // Tariffs are split by OrganizationId: null counts as general, any other value counts as
        // one organization.
        _foot.Text = ListFoot.Join(ListFoot.Count(rows.Count, "tariff", "tariffs"), $"{rows.Count(t => t.OrganizationId is null)} general", $"{rows.Count(t => t.OrganizationId is not null)} for one organization");
        // The primary label is empty, matching the hidden primary button.
        _frame.ShowHeader("Rates", _headerCount, "");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        if (Selected is not { } tariff)
        {
            // This overload takes a title and a noun instead of a view contract.
            BladeEmpty.Show(_frame, "Rates", "tariff", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null);
            Provenance = "";
            return;
        }

        Provenance = tariff.Provenance(_today);
        var current = tariff.On(_today);
        // The status "No rate" appears only when no version is in force on today.
        _frame.ShowBlade(tariff.Code, current is null ? "No rate" : null, meta: tariff.Name + " · " + (tariff.OrganizationName ?? "Standard tariff"));

        var sections = new List<(string, string)> { ("Name", tariff.Name) };
        sections.Add(("Applies to", tariff.OrganizationName ?? "Standard tariff"));
        sections.Add(("In force", current is { } c ? $"{c.Rate:N2} per {c.Unit}" : "none"));
        // Versions are listed newest first. A version that ends on 31 March 2024 reads "From 1 Jan
        // 2024" with "12.50/hour to 31 Mar 2024", and an open-ended version drops the "to" part.
        sections.AddRange(tariff.Versions
            .OrderByDescending(v => v.EffectiveFrom)
            .Select(v => ($"From {v.EffectiveFrom:d MMM yyyy}", v.EffectiveTo is { } to ? $"{v.Rate:N2}/{v.Unit} to {to:d MMM yyyy}" : $"{v.Rate:N2}/{v.Unit}")));
        _frame.ShowSections([.. sections]);
        _frame.ShowNotice("Why this rate", Provenance, InfoBarSeverity.Informational);
        _frame.ShowActions(
        [
            new BladeAction(NewVersionCommand, "New version", Enabled: true, Glyph: IconGlyph.Add),
            new BladeAction(EndDateCommand, "End-date", Enabled: current is not null, Glyph: IconGlyph.Edit),
        ]);
    }

    private void OnActionInvoked(string name)
    {
        // Actions with no selection are ignored, so both events always carry a tariff.
        if (Selected is not { } tariff)
            return;
        if (name == NewVersionCommand)
            NewVersionRequested?.Invoke(tariff);
        else if (name == EndDateCommand)
            EndDateRequested?.Invoke(tariff);
    }

    /// <summary>
    /// 1 gives "1 tariff", and any other count, zero included, takes "tariffs", with
    /// culture-specific grouping.
    /// </summary>
    private static string Plural(int rows) => $"{rows:N0} {(rows == 1 ? "tariff" : "tariffs")}";
}
