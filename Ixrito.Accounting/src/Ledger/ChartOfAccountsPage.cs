/*
 * Shows the chart of accounts as a tree in a list frame with a detail blade for the selected
 * account. Filter segment and search changes only raise FilterChanged; the caller then runs
 * RequeryAsync. RequeryAsync fetches tree rows from the service off the UI thread, switches back
 * through Ui, and hands them to Show, which rebuilds the tree, header count, empty message, footer
 * and blade. Selecting a node rebinds the blade, and blade actions start delete or archive tasks
 * that are reported through Working. Ui must be set before RequeryAsync runs.
 */
namespace Ixrito.Accounting.Ledger;

using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

/// <summary>
/// The account list + detail blade, bound to <see cref="AccountService"/> through the markup builder.
/// </summary>
public sealed class ChartOfAccountsPage : Grid, ICollapseAware
{
    /// <summary>
    /// These names must match the ones given to the BladeActions in BindDetail, because the
    /// ActionInvoked handler compares against them.
    /// </summary>
    public const string DeleteCommand = "delete", ArchiveCommand = "archive";

    /// <summary>Scroll width the list frame squeezes to when this page's space drops below it.</summary>
    public float CollapseWidth { get; set; }

    private readonly AccountService _service;
    private readonly IAccountingHostServices _host;
    private readonly MainViewFrame _frame;
    private readonly FilterStrip _filterStrip = new();
    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };
    /// <summary>
    /// Filled by Build during recursion and cleared at the start of each Show, so it only holds
    /// codes from the current result.
    /// </summary>
    private readonly HashSet<string> _contextRows = [];
    /// <summary>
    /// Set by Show and reused by BindDetail for the empty blade; it stays null until the first
    /// Show.
    /// </summary>
    private string? _headerCount;

    public TreeView Tree { get; } = new() { RowHeight = 30 };

    /// <summary>Dispatcher back to the UI thread.</summary>
    public FrameDispatcher Ui { get; set; } = null!;

    /// <summary>Toolbar *New account* — open the create form.</summary>
    public event Action? CreateRequested;

    /// <summary>Guarded background mutation started from the blade (Delete / Archive).</summary>
    public event Action<Task>? Working;

    /// <summary>The filter strip above the tree — segments and search.</summary>
    public FilterStrip Strip => _filterStrip;
    /// <summary>
    /// Raised on segment change, every text change and an explicit search request; the page never
    /// requeries by itself.
    /// </summary>
    public event Action? FilterChanged;

    public ChartOfAccountsPage(AccountService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;

        // RequeryAsync casts the segment index straight to AccountFilter, so this order must line
        // up with that enum's values.
        _filterStrip.Segments.Items.AddRange(["Active", "All", "Archived"]);
        _filterStrip.Segments.SelectedIndex = 0;
        _filterStrip.Segments.SelectionChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.Placeholder = "Search accounts…";
        _filterStrip.Search.TextChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        Tree.SelectedNodeChanged += _ => BindDetail();

        _frame = MainViewFrame.Build(Tree, _foot, _filterStrip).Wrapped();
        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Actions do nothing with no selection; Delete also needs CanDelete, which matches the
            // disabled button, while Archive always runs.
            if (Selected is not { } account) return;
            if (name == DeleteCommand && account.CanDelete) Working?.Invoke(DeleteAsync(account));
            else if (name == ArchiveCommand) Working?.Invoke(ArchiveAsync(account));
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);

        // The tree is still empty here, so this shows the empty blade.
        BindDetail();
    }

    /// <inheritdoc />
    public override void Layout()
    {
        // A positive CollapseWidth overrides the page width, so the frame scrolls instead of
        // squeezing.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        // A second pass runs only when FitRows reports a change, because rows resized after the
        // first pass need placing again.
        if (_frame.FitRows()) base.Layout();
    }

    /// <summary>The list frame: the tree, detail column and footer.</summary>
    public Ixrito.Markup.MainViewFrame Frame => _frame;

    /// <summary>The filter's header segments.</summary>
    public SegmentedControl Filter => _filterStrip.Segments;

    /// <summary>The filter's search box.</summary>
    public SearchBox Search => _filterStrip.Search;

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Clamp keeps any out-of-range index inside the enum range, e.g. -1 becomes 0 and 5
        // becomes 2.
        var shown = (AccountFilter)System.Math.Clamp(Filter.SelectedIndex, 0, 2);
        var rows = await _service.TreeAsync(shown, Search.Text, ct).ConfigureAwait(false);
        // ConfigureAwait(false) may leave the continuation off the UI thread, and Show touches
        // controls, so this switch must come first.
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public Account? Selected => Tree.SelectedNode?.Tag as Account;
    public string? DeleteRule { get; private set; }

    /// <summary>Codes of rows re-included only as context, so the window can tag them.</summary>
    public IReadOnlyCollection<string> ContextRows => _contextRows;

    public void Show(IReadOnlyList<AccountTreeNode> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // Counts every node at every depth, context rows included: 2 roots with 3 children each
        // gives 8, shown as "8 accounts".
        _headerCount = Plural(Count(roots));
        _contextRows.Clear();
        Tree.Nodes.Clear();
        foreach (var root in roots) Tree.Nodes.Add(Build(root));

        // The middle message follows the segment: index 0 and 2 get their own text, and All passes
        // null.
        Tree.EmptyMessage = ListEmptyState.Sentence("accounts", Search.Text,
            _filterStrip.Segments.SelectedIndex switch { 0 => "No active accounts.", 2 => "No archived accounts.", _ => null },
            "No accounts yet. New account adds one to the chart, or start from a sample ledger on the Dashboard.");
        _frame.ShowHeader("Chart of accounts", _headerCount, "New account");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.Text = ListFoot.Count(Count(roots), "account", "accounts");
        _foot.SelectedNoun = "selected";
        // Rebinds to whatever Selected is after the rebuild.
        BindDetail();
        Layout();
    }

    private TreeNode Build(AccountTreeNode node)
    {
        if (node.IsContextOnly) _contextRows.Add(node.Account.Code);

        var item = new TreeNode
        {
            Prefix = node.Account.Code,
            Text = node.Account.Name,
            Badge = node.Account.Balance == 0 ? null : node.Account.Balance.ToString("N2"),
            IsExpanded = true,
            Tag = node.Account,
        };
        foreach (var child in node.Children) item.Children.Add(Build(child));
        return item;
    }

    private void BindDetail()
    {
        if (Selected is not { } account)
        {
            BladeEmpty.Show(_frame, "Chart of accounts", "account", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null);
            DeleteRule = null;
            return;
        }

        // Kept in step with the selection so the blade and outside code read the same rule; it is
        // reset to null when nothing is selected.
        DeleteRule = account.DeleteRule;
        _frame.ShowBlade(account.Code, account.IsArchived ? "Archived" : null, $"{account.Name} · {account.Kind}");
        _frame.ShowSections(
        [
            ("Name", account.Name),
            ("Kind", account.Kind.ToString()),
            ("Parent", account.ParentCode ?? "—"),
            ("Balance", account.Balance.ToString("N2")),
            ("Entries", account.EntryCount.ToString()),
            ("Status", account.IsArchived ? "Archived" : "Active"),
        ]);
        _frame.ShowNotice(null);
        // Delete is disabled when CanDelete is false, and the account's DeleteRule is passed
        // alongside it.
        _frame.ShowActions(
        [
            new BladeAction(DeleteCommand, "Delete", Enabled: account.CanDelete, account.DeleteRule, Glyph: IconGlyph.Trash),
            new BladeAction(ArchiveCommand, "Archive", Enabled: true, Glyph: IconGlyph.Folder),
        ]);
    }

    /// <summary>
    /// Failure comes back as a message rather than an exception, and null means success; no requery
    /// follows here.
    /// </summary>
    private async Task DeleteAsync(Account account)
    {
        var problem = await _service.DeleteAsync(account).ConfigureAwait(false);
        if (problem is not null) _host.Notify(problem, AccountingNoticeSeverity.Error);
    }

    /// <summary>
    /// The success notice only follows a completed archive, and an exception stays in the task
    /// handed to Working.
    /// </summary>
    private async Task ArchiveAsync(Account account)
    {
        await _service.ArchiveAsync(account.Code).ConfigureAwait(false);
        _host.Notify($"{account.Code} archived.", AccountingNoticeSeverity.Success);
    }

    private static int Count(IReadOnlyList<AccountTreeNode> roots) =>
        roots.Sum(r => 1 + Count(r.Children));

    /// <summary>
    /// N0 groups thousands, e.g. 1200 becomes "1,200 accounts"; 0 gives "0 accounts".
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 account" : $"{rows:N0} accounts";
}
