using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Lists shipping lines with the Accounting organization each one decorates.
/// Search covers carrier code and name; the terminal-link count is derived from the rows.
/// </summary>
public sealed class ShippingLinesPage : Grid, ICollapseAware
{
    /// <summary>The contract's action name for opening the line in Accounting.</summary>
    public const string OpenInAccountingCommand = "action-1";

    /// <summary>The refusal shown for opening Accounting from this page.</summary>
    public const string NavigationRule = "Opening Accounting from here needs a navigation seam that does not exist yet.";

    /// <summary>The empty message when no service is present.</summary>
    public const string NoStore = "No database is connected, so there are no shipping lines to list.";

    /// <summary>The notice when Accounting is not composed in the host.</summary>
    public const string NotComposed = "Accounting is not composed in this host, so shipping lines cannot show the organizations they decorate.";

    private readonly ShippingLineService _service;

    /// <summary>The program dispatcher, so the window can provide it after the page exists.</summary>
    public FrameDispatcher? Ui { get; set; }

    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    /// <summary>Raised with each delete task the page starts.</summary>
    public event Action<Task>? Working;

    /// <summary>Raised by the add button and the edit action once the Accounting notice has been checked.</summary>
    public event Action<ShippingLineRow?>? EditorRequested;

    /// <summary>Why adding and editing are disabled; null when Accounting answered.</summary>
    public string? Notice { get; private set; }

    public ShippingLinesPage(ShippingLineService service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("shipping-lines.view.json"), new LineRecords());
        // Bulk deletes pass no dialog, so DeleteAsync closes nothing and requeries after each row.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((ShippingLineRow)row, null, ct), p => Working?.Invoke(p));
        View.Frame.ActionInvoked += name =>
        {
            // Actions with no selection are ignored rather than reported.
            if (name == "delete") { if (Selected is { } gone) ConfirmDelete(gone); }
            else if (name == "edit") { if (Selected is { } row) RequestEditor(row); }
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);
        // The notice depends on the selected row, so it is recomputed on every selection change.
        View.List.SelectionChanged += _ => ShowNotice();
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0);
        // Paints the empty state at once so the page has a message and a disabled add button
        // before the first requery.
        Show(Array.Empty<ShippingLineRow>());
    }

    /// <summary>Assigned once and never null; required by the constructor above.</summary>
    public MainView View { get; }

    public BulkDelete Bulk { get; }
    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public FootStrip Foot => View.Foot;

    /// <summary>The selected row, or null.</summary>
    public ShippingLineRow? Selected => View.Selected as ShippingLineRow;

    /// <summary>
    /// The view's pair keys that <see cref="Pair"/> does not draw, straight from
    /// the contract.
    /// </summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>The confirm opened by the delete command.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>
    /// Reads the store and repaints. Without a service the page shows no rows;
    /// when Accounting is not composed the notice says so.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null)
        {
            // Even without a service the repaint must happen on the dispatcher, since RequeryAsync
            // can be called from any thread.
            await FrameSwitch.SwitchTo(Ui);
            Show(Array.Empty<ShippingLineRow>());
            return;
        }

        IReadOnlyList<ShippingLineRow> rows;
        string? notice = null;
        // ConfigureAwait(false) lets the store call finish off the UI thread; the switch back
        // below must come before touching Notice or the view.
        try { rows = await _service.ListAsync(ct).ConfigureAwait(false); }
        catch (AccountingNotComposedException)
        {
            rows = Array.Empty<ShippingLineRow>();
            notice = NotComposed;
        }

        // Notice and rows are applied together on the dispatcher, so Show reads the new notice
        // when it picks the empty message and the add button state.
        await FrameSwitch.SwitchTo(Ui);
        Notice = notice;
        Show(rows);
    }

    /// <summary>Hands the rows to the view.</summary>
    public void Show(IReadOnlyList<ShippingLineRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Priority for the empty message: no service first, then the Accounting notice, then the
        // plain empty text.
        View.List.EmptyMessage = _service is null ? NoStore : Notice ?? "No shipping line yet.";
        View.Show(rows.ToArray());
        // Adding needs both a service and no notice, the same rule RequestEditor checks.
        if (Frame.PrimaryButton is { } add) add.IsEnabled = _service is not null && Notice is null;
        // Runs last so the info bar reflects the Notice just set and the current selection.
        ShowNotice();
    }

    /// <summary>Raises EditorRequested unless the page has no service or shows a notice.</summary>
    public void RequestEditor(ShippingLineRow? row)
    {
        if (_service is not null && Notice is null) EditorRequested?.Invoke(row);
    }

    /// <summary>Arranges the view over the whole page.</summary>
    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>Opens a confirmation dialog that deletes the row when accepted.</summary>
    public Dialog ConfirmDelete(ShippingLineRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var dialog = new Dialog
        {
            Title = $"Delete {LineRecords.NameOf(row)}?", TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420,
        };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var delete = new Button { Text = "Delete", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        // The task is handed to Working so failures and progress are observed outside the click
        // handler.
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);

        DeleteDialog = dialog;
        // The reference is cleared only when the scene reports the dialog closed; with no scene
        // the dialog is returned but never shown.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    public async Task DeleteAsync(ShippingLineRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Without a service nothing is deleted and no requery runs.
        if (_service is null) return;
        // Deletion is keyed by the organization id the line decorates, not by the SCAC.
        await _service.DeleteAsync(row.Line.OrganizationId, ct).ConfigureAwait(false);
        // Closing the dialog touches UI, so it waits for the dispatcher after the store call.
        await FrameSwitch.SwitchTo(Ui);
        dialog?.Close();
        // Requery after the close, so the dialog is gone even if listing then fails.
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the first notice that applies: Accounting missing, the selected
    /// row's organization missing, or its import desk stale.
    /// </summary>
    private void ShowNotice()
    {
        if (Notice is not null)
        {
            Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Error);
            return;
        }

        // A selected row whose organization is null means the line points at an organization
        // Accounting no longer has.
        if (Selected is { Organization: null })
        {
            Frame.ShowNotice(
                "Organization not found",
                "The organization this line decorates is not in Accounting.",
                InfoBarSeverity.Error);
            return;
        }

        if (Selected?.DeskContactStale is true)
        {
            Frame.ShowNotice(
                "Import desk is stale",
                "The import desk no longer acts for this line in Accounting. Pick another when the editor lands.",
                InfoBarSeverity.Error);
            return;
        }

        // Clears the bar when no rule applies, so a previous warning does not linger after the
        // selection moves.
        Frame.ShowNotice(null, null);
    }

    /// <summary>The carrier name: the organization's trading name, then its name,
    /// otherwise the line's SCAC.</summary>
    public static string Name(ShippingLineRow row) => LineRecords.NameOf(row);

    public static string Cell(ShippingLineRow row, string key) => LineRecords.CellOf(row, key);

    private sealed class LineRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>Cells. An unknown key throws instead of painting an empty cell.</summary>
        public string Cell(object row, string key) => CellOf((ShippingLineRow)row, key);

        /// <summary>
        /// Falls back through trading name, then name, then SCAC; a line without an organization
        /// always shows its SCAC.
        /// </summary>
        public static string NameOf(ShippingLineRow r) => r.Organization?.TradingName ?? r.Organization?.Name ?? r.Line.Scac;

        public static string CellOf(ShippingLineRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var org = r.Organization;
            var desk = r.DeskContact;
            // Suffix only applies when a desk contact is still present; a missing stale contact
            // gets its own text below.
            var stale = r.DeskContactStale ? " (stale)" : "";
            return key switch
            {
                "scac" => r.Line.Scac,
                "name" => NameOf(r),
                "termCell" => r.Terminals.Count == 0 ? "no terminal linked" : string.Join(" · ", r.Terminals),
                "registered" => org?.Name ?? "not in Accounting",
                "organizationId" => r.Line.OrganizationId,
                "deskContactId" => desk is null ? (r.DeskContactStale ? "stale — no longer in Accounting" : "—") : $"{desk.Name}{stale}",
                "statusCell" or "status" => org?.Status.ToString() ?? "—",
                "tax" => org?.TaxId ?? "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in shipping-lines.view.json."),
            };
        }

        /// <summary>Matches the carrier code, the display name or the organization name.</summary>
        public bool Matches(object row, string search)
        {
            var r = (ShippingLineRow)row;
            // A null or blank search matches every row.
            var q = search?.Trim() ?? "";
            return q.Length == 0
                || r.Line.Scac.Contains(q, StringComparison.OrdinalIgnoreCase)
                || NameOf(r).Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Organization?.Name.Contains(q, StringComparison.OrdinalIgnoreCase) is true;
        }

        /// <summary>Only the terminal-link count is derived; every other token is a dash.</summary>
        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "terminalLinks" => rows.Cast<ShippingLineRow>().Sum(r => r.Terminals.Count).ToString("N0"),
            _ => "—",
        };

        /// <summary>Pairs with a key read the cell; the rest are read from the
        /// organization, the terminals and the import desk.</summary>
        public string Pair(object row, MainViewPair pair)
        {
            var r = (ShippingLineRow)row;
            // A keyed pair goes through CellOf, so an unknown key throws here too.
            if (pair.Key is { } key) return CellOf(r, key);
            var stale = r.DeskContactStale ? " (stale)" : "";
            return pair.Label switch
            {
                "Roles" => r.Organization is { Roles.Count: > 0 } o ? string.Join(" · ", o.Roles) : "—",
                "Terminals linked" => r.Terminals.Count.ToString(CultureInfo.InvariantCulture),
                "Phone" => r.DeskContact?.Phone is { Length: > 0 } p ? p + stale : "—",
                "Email" => r.DeskContact?.Email is { Length: > 0 } e ? e + stale : "—",
                _ => pair.Literal,
            };
        }

        public string Summary(object row)
        {
            var r = (ShippingLineRow)row;
            return $"Ocean carrier. Calls at {r.Terminals.Count} terminals. Registered as {CellOf(r, "registered")}; "
                 + "the base contract is shared with Accounting.";
        }

        public string? Status(object row) => ((ShippingLineRow)row).Organization?.Status.ToString();

        /// <summary>Opening in Accounting is refused; other actions are allowed.</summary>
        public string? Refusal(object row, MainViewAction action)
        {
            var r = (ShippingLineRow)row;
            if (action.Name == OpenInAccountingCommand)
                return r.Terminals.Count != 0 ? NavigationRule : action.Refusals.FirstOrDefault()?.Rule ?? NavigationRule;
            return null;
        }
    }
}
