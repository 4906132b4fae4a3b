/*
 * Lists charge codes in a grid with a search strip and a foot strip, all inside a blade-wrapped
 * main view frame, and shows the selected code's details and its Edit and Retire actions in the
 * blade. A search request only raises FilterChanged. RequeryAsync fetches the roster for the
 * current search text, returns to the UI dispatcher and hands the rows to Show. Show replaces the
 * grid items, restores the earlier selection by Id and rebuilds the header, foot and empty-state
 * text. Every selection change goes through BindDetail, and blade actions go through
 * OnActionInvoked to EditRequested, or to a retire task raised through Working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

namespace Ixrito.Accounting.Pricing;

/// <summary>Charge-code roster — a shell content page (List mode, blade). Retire is the way out of a code in use; Edit opens the editor.</summary>
public sealed class ChargeCodesPage : Grid, ICollapseAware
{
    /// <summary>
    /// These action names link the buttons built in BindDetail to the dispatch in OnActionInvoked,
    /// so both places must use the same value.
    /// </summary>
    public const string EditCommand = "edit";
    public const string RetireCommand = "retire";

    /// <summary>
    /// Static and lazy: the view contract is read on first use and then shared by every instance of
    /// this page.
    /// </summary>
    private static readonly Lazy<MainViewContract> ViewContract = new(() => AccountingContracts.View("charge-codes.view.json"));

    private readonly ChargeCodeService _service;
    private readonly IAccountingHostServices _host;
    private readonly MainViewFrame _frame;
    /// <summary>
    /// The formatted count from the last Show, which is null until Show first runs. BindDetail and
    /// BladeEmpty reuse it so the empty blade and the header show the same count.
    /// </summary>
    private string? _headerCount;
    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star, Bounds = SkiaSharp.SKRect.Create(0, 0, 100, 100) };
    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };

    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// When this is positive, Layout sizes the frame to it instead of the page's own width. A value
    /// of zero or less falls back to Bounds.Width.
    /// </summary>
    public float CollapseWidth { get; set; }

    /// <summary>
    /// The service's note for the selected code, or empty when nothing is selected. BindDetail
    /// shows the notice only when the note is not empty.
    /// </summary>
    public string EditNote { get; private set; } = "";

    /// <summary>Open the tariff versions filtered to this code.</summary>
    public event Action<AccountingDestination>? NavigationRequested;

    public event Action? CreateRequested;

    public event Action<ChargeCode>? EditRequested;

    public event Action? FilterChanged;

    public event Action? SelectionChanged;

    /// <summary>The retire task; the shell retains it.</summary>
    public event Action<Task>? Working;

    public ChargeCodesPage(ChargeCodeService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;
        _filterStrip.Search.Placeholder = "Search codes…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();
        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "code", Header = "Code", Width = GridLength.Pixels(110), ValueSelector = o => ((ChargeCode)o).Code },
            new DataGridColumn { Id = "name", Header = "Name", ValueSelector = o => ((ChargeCode)o).Name },
            new DataGridColumn { Id = "accounts", Header = "Posts to", Width = GridLength.Pixels(200), ValueSelector = o => ((ChargeCode)o).IncomeAccount + " / " + ((ChargeCode)o).ExpenseAccount },
            new DataGridColumn { Id = "tariffs", Header = "Tariffs", Width = GridLength.Pixels(80), ValueSelector = o => ((ChargeCode)o).TariffCount.ToString() },
            new DataGridColumn { Id = "status", Header = "Status", Width = GridLength.Pixels(90), ValueSelector = o => ((ChargeCode)o).IsRetired ? "Retired" : "Active" },
        ]);
        // BindDetail runs before SelectionChanged is raised, so handlers already see the new blade
        // and EditNote.
        _grid.SelectionChanged += _ => { BindDetail(); SelectionChanged?.Invoke(); };
        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip));

        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.ActionInvoked += OnActionInvoked;

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        // At construction there is no selection and no count yet, so this shows the empty blade.
        BindDetail();
    }

    public override void Layout()
    {
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        // When FitRows reports true, a second layout pass runs so the frame is measured again with
        // its new rows.
        if (_frame.FitRows()) base.Layout();
    }

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    /// <summary>Fetch the roster for the current filter; the shell retains this task.</summary>
    public async Task RequeryAsync(System.Threading.CancellationToken ct = default)
    {
        var rows = await _service.RosterAsync(_filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public ChargeCode? Selected => _grid.SelectedItem as ChargeCode;

    public void Show(IReadOnlyList<ChargeCode> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _headerCount = Plural(rows.Count);
        // The selected Id is read before Clear. If the code is missing from the new rows, for
        // example because it was filtered out, the selection becomes null.
        var keep = Selected?.Id;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(c => c.Id == keep);
        _grid.EmptyMessage = ListEmptyState.Sentence("charge codes", _filterStrip.Search.Text,
            null, "No charge codes yet. New code names a line you charge for and the income account it posts to.");
        _grid.FilteredEmptyMessage = "No charge code matches the column filters.";
        // The third part counts codes whose income or expense account is empty. Rows with "4000"
        // and "", and with "" and "", give "2 codes carry only one account".
        _foot.Text = ListFoot.Join(ListFoot.Count(rows.Count, "code", "codes"), "AAA-NNN-SFX", $"{rows.Count(c => c.IncomeAccount.Length == 0 || c.ExpenseAccount.Length == 0)} codes carry only one account");
        _frame.ShowHeader("Charge codes", _headerCount, "New code");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    /// <summary>The selected code's tariff versions.</summary>
    public void OpenTariffs()
    {
        // Without a selection no navigation is raised. The destination carries the code text, not
        // its Id.
        if (Selected is { } code)
            NavigationRequested?.Invoke(new AccountingDestination(AccountingModuleId.Rates, code.Code));
    }

    private void BindDetail()
    {
        if (Selected is not { } code)
        {
            BladeEmpty.Show(_frame, ViewContract.Value, _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null);
            EditNote = "";
            return;
        }

        EditNote = ChargeCodeService.EditNote(code);
        _frame.ShowBlade(code.Code, code.IsRetired ? "Retired" : null, meta: $"{code.Name} · {code.IncomeAccount} / {code.ExpenseAccount}");
        _frame.ShowSections(
        [
            ("Name", code.Name),
            ("Income account", code.IncomeAccount),
            ("Expense account", code.ExpenseAccount),
            ("Tariffs", code.TariffCount.ToString()),
            ("Status", code.IsRetired ? "Retired" : "Active"),
        ]);
        // The title and body are both passed as null when EditNote is empty, which hides the
        // notice.
        _frame.ShowNotice(EditNote.Length == 0 ? null : "Editing this code", EditNote.Length == 0 ? null : EditNote, InfoBarSeverity.Informational);
        // Retire is disabled for a retired code and carries the rule text "Already retired.". Edit
        // stays enabled either way.
        _frame.ShowActions(
        [
            new BladeAction(EditCommand, "Edit", Enabled: true, Glyph: IconGlyph.Pencil),
            new BladeAction(RetireCommand, "Retire", Enabled: !code.IsRetired, Rule: code.IsRetired ? "Already retired." : null, Glyph: IconGlyph.Archive),
        ]);
    }

    private async Task RetireAsync(ChargeCode code)
    {
        // The roster is not fetched again here, so the row's status only changes on a later
        // RequeryAsync or Show.
        await _service.RetireAsync(code.Id).ConfigureAwait(false);
        _host.Notify($"{code.Code} retired — existing lines keep it.", AccountingNoticeSeverity.Success);
    }

    private void OnActionInvoked(string name)
    {
        // Actions that arrive with no selection are ignored.
        if (Selected is not { } code)
            return;
        if (name == EditCommand)
            EditRequested?.Invoke(code);
        else if (name == RetireCommand && !code.IsRetired)
            Working?.Invoke(RetireAsync(code));
    }

    /// <summary>
    /// 1 gives "1 code", 0 gives "0 codes", and 1234 gives "1,234 codes" under a culture that
    /// groups with commas.
    /// </summary>
    private static string Plural(int rows) => $"{rows:N0} {(rows == 1 ? "code" : "codes")}";
}
