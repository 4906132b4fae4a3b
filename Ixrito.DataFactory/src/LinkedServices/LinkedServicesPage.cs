/*
 * Lists linked services in a DataGrid inside a MainViewFrame and shows the selected service's
 * facts in the frame's blade. RefreshAsync reloads the list, keeps the selection by Id, then calls
 * BindDetailAsync, which fetches the detail for the selection and fills the blade. Frame actions
 * become events: the primary action raises TestAllRequested, and the "test" action raises
 * TestOneRequested with the shown service's Id. Endpoints pass through Safe wherever they are
 * displayed, in grid cells, the blade subtitle and the sections.
 */
using SkiaSharp;
using Ixrito.Markup;
using Ixrito.DataFactory.Application.LinkedServices;

namespace Ixrito.DataFactory.LinkedServices;

/// <summary>
/// <para>The external connections in one glance — name, kind, endpoint, auth and health. The
/// <see cref="TestCommand"/> action tests the shown service; the primary action tests them all.</para>
/// <para>Grid on the content area of the standard <see cref="MainViewFrame"/> body; values that look
/// like secrets are never shown.</para>
/// </summary>
public sealed class LinkedServicesPage : Grid, ICollapseAware
{
    /// <summary>
    /// Action name that ShowActions registers and the ActionInvoked handler matches on; the two
    /// must stay equal.
    /// </summary>
    public const string TestCommand = "test";
    public const string TestAllCommand = "testAll";

    private readonly LinkedServiceService _service;

    /// <summary>
    /// UI dispatcher used after each ConfigureAwait(false) await to get back onto the frame that
    /// owns the controls.
    /// </summary>
    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// Zero means unset, and Layout then falls back to Bounds.Width.
    /// </summary>
    public float CollapseWidth { get; set; }

    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Fraction, HeightUnit = SizeUnit.Fraction, Bounds = SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };
    private readonly FilterStrip _filterStrip = new() { ShowSearch = false };
    private readonly MainViewFrame _frame;

    /// <summary>"Test all" — the primary action, shown on the empty frame.</summary>
    public event Action? TestAllRequested;

    /// <summary>The blade's "Test connection" action: test the shown service.</summary>
    public event Action<string>? TestOneRequested;
    public event Action? SelectionChanged;

    public LinkedServicesPage(LinkedServiceService service)
    {
        _service = service;
        BuildColumns();
        _grid.SelectionChanged += _ => SelectionChanged?.Invoke();
        _frame = MainViewFrame.Build(_grid, _foot, _filterStrip);
        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => TestAllRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Other action names are ignored, and so is "test" when no service is selected.
            if (name == TestCommand && Shown is { } s) TestOneRequested?.Invoke(s.Id);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        // One star row and one star column, so the frame's root fills the whole page.
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0, 1, 1);

        // Starts the blade in its "Nothing selected" state before any data loads.
        ShowSelection();
    }

    public override void Layout()
    {
        // Passes the effective width to the frame before the base Grid arranges children, so the
        // frame can adapt before the arrange pass.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;
    public LinkedServiceSummary? Shown => _grid.SelectedItem as LinkedServiceSummary;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the continuation run on any thread, so the next line switches
        // back before the grid is touched.
        var all = await _service.ListAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // The selection is kept by Id, not by reference, because the reload brings new objects. If
        // the service is gone, the selection becomes null.
        var keep = Shown?.Id;
        _grid.Items.Clear();
        foreach (var s in all) _grid.Items.Add(s);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : all.FirstOrDefault(s => s.Id == keep);
        _grid.EmptyMessage = "No linked services yet";
        _grid.FilteredEmptyMessage = "No service matches the column filters.";

        _frame.ShowHeader("Linked services", Plural(all.Count), "Test all");
        _foot.SelectedNoun = "selected";
        // BindDetailAsync is awaited with ConfigureAwait(false) and may return off the UI frame,
        // so the code switches again before Layout.
        await BindDetailAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Layout();
    }

    public async Task BindDetailAsync(CancellationToken ct = default)
    {
        // With no selection, the blade is reset without a service call.
        if (Shown is not { } summary)
        {
            ShowSelection();
            return;
        }
        var detail = await _service.DetailAsync(summary.Id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        ShowSelection(summary, detail);
    }

    private void ShowSelection(LinkedServiceSummary? summary = null, LinkedServiceDetail? detail = null)
    {
        if (summary is null)
        {
            _frame.ShowBlade("Nothing selected", "", "Select a service to see its facts.");
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice();
            return;
        }
        // Detail values win over summary values field by field, so a failed or partial detail
        // still shows the summary's data.
        var health = detail?.Health ?? summary.Health;
        _frame.ShowBlade(
            summary.Id,
            health.ToString(),
            $"{detail?.Kind ?? summary.Kind} · {Safe(detail?.Endpoint ?? summary.Endpoint)}");
        _frame.ShowSections(
            ("Kind", detail?.Kind ?? summary.Kind),
            ("Endpoint", Safe(detail?.Endpoint ?? summary.Endpoint)),
            ("Auth", detail?.AuthMethod ?? summary.AuthMethod),
            ("Health", health.ToString()),
            ("Last tested", (detail?.LastTested ?? summary.LastTested)?.ToString("dd MMM HH:mm") ?? "never"),
            ("Used by", detail is null || detail.UsedBy.Count == 0 ? "nothing" : string.Join(", ", detail.UsedBy)));
        // The error notice has a title and message only when health is Unreachable, and gets nulls
        // in every other state. The message falls back to a generic sentence when the detail has
        // no reason.
        _frame.ShowNotice(
            health == ServiceHealth.Unreachable ? "Unreachable" : null,
            health == ServiceHealth.Unreachable ? detail?.UnreachableReason ?? "The last connection test did not reach this service." : null,
            InfoBarSeverity.Error);
        _frame.ShowActions((TestCommand, "Test connection", true));
    }

    /// <summary>
    /// 1 gives "1 service", 0 gives "0 services", and 1234 gives "1,234 services" under a culture
    /// that uses a comma group separator.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 service" : $"{rows:N0} services";

    private void BuildColumns()
    {
        // Every ValueSelector casts to LinkedServiceSummary, so only that type may be added to the
        // grid's Items.
        _grid.Columns.AddRange(
            new DataGridColumn { Id = "id", Header = "Service", Width = GridLength.Star(1.2f), MinWidth = 140, ValueSelector = o => ((LinkedServiceSummary)o).Id },
            new DataGridColumn { Id = "kind", Header = "Kind", Width = GridLength.Pixels(110), ValueSelector = o => ((LinkedServiceSummary)o).Kind },
            new DataGridColumn { Id = "endpoint", Header = "Endpoint", Width = GridLength.Star(1.4f), MinWidth = 160, ValueSelector = o => Safe(((LinkedServiceSummary)o).Endpoint) },
            new DataGridColumn { Id = "auth", Header = "Auth", Width = GridLength.Pixels(140), ValueSelector = o => ((LinkedServiceSummary)o).AuthMethod },
            new DataGridColumn { Id = "health", Header = "Health", Width = GridLength.Pixels(110), ValueSelector = o => ((LinkedServiceSummary)o).Health.ToString() });
    }

    /// <summary>
    /// Values flagged by LooksLikeASecret are replaced by a fixed label; all others, including
    /// null, are returned unchanged.
    /// </summary>
    private static string Safe(string? value) => LinkedServiceService.LooksLikeASecret(value) ? "(hidden — credential)" : value;
}
