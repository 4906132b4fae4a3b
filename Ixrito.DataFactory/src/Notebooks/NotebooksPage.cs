/*
 * Builds a three-column notebook page whose parts all feed one Notebook editor and its Queue.
 * RefreshAsync pulls the folder tree, snippet groups and connection names from NotebookService and
 * rebuilds the tree and snippet rows as child TextBlocks. OpenAsync loads a document's cells into
 * the editor. The toolbar, overflow menu and queue-strip buttons enqueue cells on the Queue, or
 * stop, resume or cancel it. Almost every action ends in Rebind, which refills the Session, Cell
 * and Notebook fact grids and then calls Layout to place everything and recompute MiddleWidth.
 * Search edits only mark the tree dirty, so RefreshAsync has to be called for them to show.
 */
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Notebooks;
using SkiaSharp;
using Ixrito.Markup;

namespace Ixrito.DataFactory.Notebooks;

/// <summary>
/// Notebooks page. A notebook run writes to no sink.
///
/// Layout is a three-column grid: the notebook tree and snippets on the left, the toolbar and cell
/// editor in the middle, and the Session / Cell / Notebook inspector on the right. The toolbar sheds
/// controls by the width of the middle column (`MiddleWidth`), not by the window size.
/// </summary>
public sealed class NotebooksPage : Panel, ICollapseAware
{
    // The three resizable columns and their bounds.
    public const float ListMin = 200, ListMax = 380, ListDefault = 248;
    /// <summary>
    /// Tree height is measured from the page top, so it includes the search row. Like the other
    /// stored sizes, Layout clamps it to these bounds only when it is used.
    /// </summary>
    public const float TreeMin = 90, TreeMax = 520, TreeDefault = 300;
    public const float PropMin = 260, PropMax = 460, PropDefault = 312;

    // Middle-column widths below which the toolbar condenses and the connection picker hides.
    public const float ToolbarFull = 480, ConnectionPickerAbove = 660;

    /// <summary>
    /// ToolbarHeight is used three ways: as the vertical step below the search field and the
    /// toolbar, and as the overflow button's width.
    /// </summary>
    public const float ToolbarHeight = 36;
    /// <summary>
    /// SplitterHit is the gap left after the left column and before the inspector. Pad and Gap are
    /// also read by InspectorBody.
    /// </summary>
    private const float Pad = 10, Gap = 8, RowHeight = 26, SplitterHit = 7;

    private readonly NotebookService _service;
    /// <summary>
    /// One Notebook instance lasts for the page's whole life. OpenAsync refills its Cells instead
    /// of replacing it, so the handlers wired in the constructor stay attached.
    /// </summary>
    private readonly Notebook _notebook = new(null);

    /// <summary>
    /// Raised with a title and a message for a menu entry that has no behaviour yet. In this class
    /// only "Save as snippet" raises it.
    /// </summary>
    public event Action<string, string>? NotBuiltRequested;

    /// <summary>The cell editor.</summary>
    public Notebook Document => _notebook;

    /// <summary>The tree's search field.</summary>
    public SearchBox Search => _search;

    /// <summary>The toolbar's and the queue strip's buttons.</summary>
    public Button RunAllButton => _runAll;
    public Button StopButton => _stop;
    public Button OverflowButton => _overflow;
    public Button ResumeButton => _queueResume;
    public Button CancelQueuedButton => _queueCancel;

    /// <summary>The properties pane's tabs: Session / Cell / Notebook.</summary>
    public TabControl Inspector => _inspector;

    /// <summary>The connection picker.</summary>
    public ComboBox Connection => _connection;

    /// <summary>
    /// Set only by a successful OpenAsync. While it is null, the Notebook tab shows a dash.
    /// </summary>
    public NotebookSummary? Open { get; private set; }
    /// <summary>
    /// Recomputed on every Layout as the space between the left column's splitter and the
    /// inspector's splitter, floored at zero.
    /// </summary>
    public float MiddleWidth { get; private set; }
    public bool ToolbarCondensed => MiddleWidth < ToolbarFull;

    /// <summary>Folder and notebook rows in the order the tree shows them.</summary>
    public IReadOnlyList<string> TreeRows
        => _treeRows.Select(r => r.Text).ToList();

    private readonly SearchBox _search = new() { Placeholder = "Search notebooks…" };
    /// <summary>
    /// Folder headers and notebook rows are page children that are rebuilt wholesale on each
    /// refresh, so the old ones must be removed from Children first.
    /// </summary>
    private readonly List<TextBlock> _treeRows = new();
    /// <summary>
    /// Group headers are paired with a placeholder snippet built from the folder name and empty
    /// strings, so every entry has the same shape.
    /// </summary>
    private readonly List<(TextBlock Row, NotebookSnippet Snippet)> _snippetRows = new();
    /// <summary>
    /// Shows the service's empty-state message, and only when the tree has no rows.
    /// </summary>
    private readonly TextBlock _treeEmpty = new() { FontSize = 12.5f };
    private readonly TextBlock _snippetsTitle = new() { FontSize = 11, Bold = true, Text = "SNIPPETS" };

    private readonly Button _runAll = new() { Text = "Run all", Glyph = IconGlyph.Play, Variant = ButtonVariant.Secondary };
    private readonly Button _stop = new() { Text = "Stop", Glyph = IconGlyph.Stop, Variant = ButtonVariant.Ghost };
    private readonly Button _overflow = new() { Glyph = IconGlyph.More, Variant = ButtonVariant.Ghost };
    private readonly ComboBox _connection = new() { Placeholder = "Connection" };
    private readonly Button _queueResume = new() { Text = "Resume", Variant = ButtonVariant.Secondary };
    private readonly Button _queueCancel = new() { Text = "Cancel queued", Variant = ButtonVariant.Ghost };
    private readonly TabControl _inspector = new();

    private readonly FactsGrid _session = new() { LabelWidth = 96 };
    private readonly FactsGrid _cellFacts = new() { LabelWidth = 96 };
    private readonly FactsGrid _notebookFacts = new() { LabelWidth = 96 };
    private readonly TextBlock _markdownNote = new() { FontSize = 12.5f };
    private readonly TextBlock _sinkNote = new() { FontSize = 12.5f };

    private float _listWidth = ListDefault;
    private float _treeHeight = TreeDefault;
    private float _propWidth = PropDefault;

    /// <summary>
    /// Holds the last tree returned by RefreshAsync; rows are built from the local result, not from
    /// this field.
    /// </summary>
    private IReadOnlyList<NotebookTreeNode> _tree = Array.Empty<NotebookTreeNode>();

    public NotebooksPage(NotebookService service)
    {
        _service = service;

        // Each tab's parts are wrapped in an InspectorBody, which stacks them top to bottom in the
        // order given here.
        _inspector.Tabs.AddRange(new[]
        {
            new TabItem { Header = "Session", Content = Wrap(_session) },
            new TabItem { Header = "Cell", Content = Wrap(_cellFacts, _markdownNote) },
            new TabItem { Header = "Notebook", Content = Wrap(_notebookFacts, _sinkNote) },
        });

        _sinkNote.Text = "A notebook run never writes to a sink and never appears in Monitoring.";

        _runAll.Clicked += RunAll;
        // Each queue button calls Rebind right after its queue operation, so the Stop state and
        // Session facts update without waiting on Queue.Changed.
        _stop.Clicked += () => { _notebook.Queue.Stop(); Rebind(); };
        _queueResume.Clicked += () => { _notebook.Queue.Resume(); Rebind(); };
        _queueCancel.Clicked += () => { _notebook.Queue.Cancel(); Rebind(); };
        _overflow.Clicked += OpenOverflow;
        _search.TextChanged += _ => RefreshTreeSoon();
        _search.SearchRequested += _ => RefreshTreeSoon();

        // A selection change refreshes the Cell tab, for example switching it between the code
        // facts and the markdown note.
        _notebook.SelectionChanged += cell => Rebind();
        _notebook.Queue.Changed += Rebind;
        // A run request from the editor queues only that one cell.
        _notebook.RunCellRequested += cell =>
        {
            _notebook.Queue.Enqueue(new[] { cell });
            Rebind();
        };

        // The fixed controls become children once. Tree and snippet rows are added and removed
        // later by RefreshAsync.
        foreach (UiElement child in new UiElement[]
        {
            _search, _treeEmpty, _snippetsTitle, _notebook,
            _runAll, _stop, _overflow, _connection,
            _queueResume, _queueCancel, _inspector,
        })
        {
            Children.Add(child);
        }
    }

    private static Panel Wrap(params UiElement[] children)
    {
        InspectorBody body = new();
        foreach (UiElement child in children)
        {
            body.Children.Add(child);
        }
        return body;
    }

    // -----------------------------------------------------------------------
    //  Overflow
    // -----------------------------------------------------------------------

    /// <summary>The toolbar's overflow menu.</summary>
    public IEnumerable<MenuItem> OverflowMenu()
    {
        // Every call builds new items and handlers, so handlers never pile up across repeated menu
        // opens.
        MenuItem save = new() { Text = "Save as snippet…" };
        save.Clicked += () => NotBuiltRequested?.Invoke(
            "Save as snippet", "The save-to-folder picker is not drawn yet. Snippets can be inserted meanwhile.");

        MenuItem runSelected = new() { Text = "Run selected cell" };
        // With no selected cell nothing is queued, but the inspector is still rebound.
        runSelected.Clicked += () =>
        {
            NotebookCell? cell = _notebook.Selected;
            if (cell is not null)
            {
                _notebook.Queue.Enqueue(new[] { cell });
            }
            Rebind();
        };

        MenuItem runAbove = new() { Text = "Run above" };
        runAbove.Clicked += () => RunRelative(above: true);

        MenuItem runBelow = new() { Text = "Run below" };
        runBelow.Clicked += () => RunRelative(above: false);

        MenuItem restart = new() { Text = "Restart kernel" };
        // Restart resets the queue as well as clearing outputs. Clear all outputs, below, leaves
        // the queue untouched.
        restart.Clicked += () =>
        {
            _notebook.Queue.Reset();
            foreach (NotebookCell cell in _notebook.Cells)
            {
                cell.ClearOutput();
            }
            Rebind();
        };

        MenuItem clear = new() { Text = "Clear all outputs" };
        clear.Clicked += () =>
        {
            foreach (NotebookCell cell in _notebook.Cells)
            {
                cell.ClearOutput();
            }
            Rebind();
        };

        MenuItem addCode = new() { Text = "Add code cell" };
        addCode.Clicked += () => Append(new NotebookCell());

        MenuItem addMarkdown = new() { Text = "Add markdown cell" };
        addMarkdown.Clicked += () => Append(new NotebookCell { Kind = NotebookCellKind.Markdown });

        return new[]
        {
            runSelected, runAbove, runBelow, restart, clear,
            addCode, addMarkdown, MenuItem.Separator(), save,
        };
    }

    /// <summary>
    /// The cell goes at the end and becomes the selection, so Rebind shows it in the Cell tab.
    /// </summary>
    private void Append(NotebookCell cell)
    {
        _notebook.Cells.Add(cell);
        _notebook.Select(cell);
        Rebind();
    }

    private void RunRelative(bool above)
    {
        NotebookCell? selected = _notebook.Selected;
        // Without a selection, or with a selection no longer in Cells, nothing is queued and no
        // Rebind happens.
        if (selected is null)
        {
            return;
        }
        int index = _notebook.Cells.IndexOf(selected);
        if (index < 0)
        {
            return;
        }
        // Example: with cells A, B, C, D and C selected (index 2), Run above queues A and B,
        // because Take(2) excludes C. Run below queues C and D, because Skip(2) includes C.
        IEnumerable<NotebookCell> subset = above ? _notebook.Cells.Take(index) : _notebook.Cells.Skip(index);
        _notebook.Queue.Enqueue(subset.ToList());
        Rebind();
    }

    private void RunAll()
    {
        _notebook.Queue.Enqueue(_notebook.Cells);
        Rebind();
    }

    // -----------------------------------------------------------------------
    //  Snippets — inserted as a new cell, never edited in place
    // -----------------------------------------------------------------------

    /// <summary>The new cell a snippet was inserted as.</summary>
    public NotebookCell InsertSnippet(NotebookSnippet snippet)
    {
        // Only the snippet's body is carried into the new cell; its label and group are not.
        NotebookCell cell = new() { Source = snippet.Body };
        Append(cell);
        return cell;
    }

    // -----------------------------------------------------------------------
    //  Data
    // -----------------------------------------------------------------------

    private void RefreshTreeSoon()
    {
        // No fetch happens here; the flag waits for a caller, which can read it through
        // TreeNeedsRefresh, to run RefreshAsync.
        _treeDirty = true;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The flag is cleared before the awaits, so a search edit made during the fetch sets it
        // again and is not lost.
        _treeDirty = false;
        IReadOnlyList<NotebookTreeNode> tree = await _service.TreeAsync(_search.Text, ct).ConfigureAwait(false);
        _tree = tree;
        // The empty states table is keyed on whether a folder/account exists, not on the search
        // term, so this call must stay unfiltered.
        bool accountOpen = (await _service.TreeAsync(null, ct).ConfigureAwait(false)).Count > 0;
        // Service calls use ConfigureAwait(false), so the code switches back to the Ui dispatcher
        // before touching Children. The same pattern repeats after each later fetch.
        await FrameSwitch.SwitchTo(Ui);

        foreach (TextBlock old in _treeRows)
        {
            Children.Remove(old);
        }
        _treeRows.Clear();

        foreach (NotebookTreeNode folder in tree)
        {
            TextBlock header = new() { FontSize = 12.5f, Bold = true, Text = folder.Folder };
            _treeRows.Add(header);
            Children.Add(header);

            foreach (NotebookSummary notebook in folder.Notebooks)
            {
                // Agent-owned notebooks get a trailing marker, for example "   Sales   agent";
                // rows are indented by three spaces under their folder header.
                string owner = notebook.Owner is NotebookOwner.Agent ? "   agent" : "";
                TextBlock row = new() { FontSize = 12.5f, Text = "   " + notebook.Title + owner };
                _treeRows.Add(row);
                Children.Add(row);
            }
        }

        // The message appears only when the filtered tree is empty. accountOpen lets the service
        // tell "nothing exists" apart from "nothing matches".
        _treeEmpty.Text = tree.Count == 0 ? NotebookService.EmptyMessage(accountOpen) : "";

        foreach ((TextBlock row, _) in _snippetRows)
        {
            Children.Remove(row);
        }
        _snippetRows.Clear();

        IReadOnlyList<(string Group, IReadOnlyList<NotebookSnippet> Items)> groups = await _service.SnippetGroupsAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        foreach ((string folder, IReadOnlyList<NotebookSnippet> snippets) in groups)
        {
            TextBlock group = new() { FontSize = 11, Bold = true, Text = folder.ToUpperInvariant() };
            // The group header text is upper-cased, while the placeholder snippet keeps the folder
            // name as it was fetched.
            _snippetRows.Add((group, new NotebookSnippet(folder, "", "")));
            Children.Add(group);

            foreach (NotebookSnippet snippet in snippets)
            {
                TextBlock row = new() { FontSize = 12.5f, Text = "   " + snippet.Label };
                _snippetRows.Add((row, snippet));
                Children.Add(row);
            }
        }

        IReadOnlyList<string> connections = await _service.ConnectionsAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // The connection list is filled only while it is empty. Later refreshes neither duplicate
        // entries nor pick up new ones.
        if (_connection.Items.Count == 0)
        {
            _connection.Items.AddRange(connections);
        }

        // Rebind ends in Layout, which places the newly added rows.
        Rebind();
    }

    public async Task OpenAsync(string id, CancellationToken ct = default)
    {
        NotebookDocument? document = await _service.OpenAsync(id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // An unknown id leaves the current notebook, queue and history untouched.
        if (document is null)
        {
            return;
        }
        Open = document.Summary;
        // The queue and history are reset before the cells are replaced, so neither carries state
        // from the previous notebook into the new one.
        _notebook.Queue.Reset();
        History.Clear();
        _notebook.Cells.Clear();
        foreach (NotebookCellSeed cell in document.Cells)
        {
            _notebook.Cells.Add(new NotebookCell
            {
                Kind = cell.IsMarkdown ? NotebookCellKind.Markdown : NotebookCellKind.Code,
                Source = cell.Source,
            });
        }
        // Nothing is selected after opening, so the Cell tab shows a dash.
        _notebook.Select(null);
        Rebind();
    }

    /// <summary>Runs already performed on the open notebook, for the Notebook inspector's "Last run".</summary>
    public List<string> History { get; } = new();

    /// <summary>
    /// Recomputes all three inspector tabs from the queue, the selection and Open, then lays out
    /// again.
    /// </summary>
    private void Rebind()
    {
        NotebookQueue queue = _notebook.Queue;
        // Stop is enabled only while a cell is running. A held queue with nothing running leaves
        // Stop disabled.
        _stop.IsEnabled = queue.Running is not null;

        // --- Session --------------------------------------------------------
        _session.Show(new (string, string)[]
        {
            ("Kernel", "C# script · .NET 10"),
            ("State", queue.Running is not null ? "busy" : queue.IsHeld ? "held" : "idle"),
            ("Queued", queue.Pending.Count.ToString()),
            ("Connection", _connection.SelectedItem ?? Open?.Connection ?? "—"),
        });

        // --- Cell -----------------------------------------------------------
        NotebookCell? selected = _notebook.Selected;
        // With no selection the comparison is against null, so isMarkdown is false.
        bool isMarkdown = selected?.Kind == NotebookCellKind.Markdown;
        _cellFacts.Show(selected is null
            ? new[] { ("Cell", "—") }
            : isMarkdown
                ? new[] { ("Language", "Markdown") }
                : new[]
                {
                    ("Language", "C# script"),
                    ("Connection", "Inherit"),
                    ("Timeout", "120 s"),
                    ("Cache", "off"),
                });
        // The note is cleared for code cells and empty selections so it does not linger after the
        // selection changes.
        _markdownNote.Text = isMarkdown
            ? "A markdown cell does not run, so it has no connection, timeout or cache."
            : "";

        // --- Notebook -------------------------------------------------------
        _notebookFacts.Show(Open is null
            ? new[] { ("Notebook", "—") }
            : new (string, string)[]
            {
                ("Folder", Open.Folder),
                ("Owner", Open.Owner is NotebookOwner.Agent ? "agent" : "you"),
                ("Connection", Open.Connection),
                ("Cells", _notebook.Cells.Count.ToString()),
                ("Last run", History.Count > 0 ? History[^1] : Open.LastRunLabel),
                ("Committed", Open.Committed?.ToString("dd MMM HH:mm") ?? "never"),
            });

        // Layout runs last so the queue strip's Resume button follows the queue's current IsHeld.
        Layout();
    }

    public override void Layout()
    {
        float x = Bounds.Left;
        float right = Bounds.Right;

        // ---- Left column: search, the trees, snippets -----------------------
        float listWidth = Math.Clamp(_listWidth, ListMin, ListMax);
        float left = x + Pad;
        float innerWidth = listWidth - Pad * 2;
        float y = Bounds.Top + Pad;

        _search.Arrange(SKRect.Create(left, y, innerWidth, 28));
        y += ToolbarHeight;

        // Example: Top 0 and _treeHeight 300 give treeBottom 300. Rows start at y 46 (Pad 10 plus
        // 36), and a row shows only if its bottom, 72 + 26k, is at most 300. That allows rows k =
        // 0 to 8, nine rows in all.
        float treeBottom = Bounds.Top + Math.Clamp(_treeHeight, TreeMin, TreeMax);
        _treeEmpty.IsVisible = _treeRows.Count == 0;
        if (_treeRows.Count == 0)
        {
            _treeEmpty.Arrange(SKRect.Create(left, y, innerWidth, 20));
        }
        else
        {
            // An empty rect hides the control; the same idiom is used for every hidden control on
            // the page.
            _treeEmpty.Arrange(SKRect.Empty);
        }

        foreach (TextBlock row in _treeRows)
        {
            // Rows past the band get an empty rect, but y still advances so ordering stays
            // consistent.
            row.Arrange(y + RowHeight <= treeBottom ? SKRect.Create(left, y, innerWidth, RowHeight) : SKRect.Empty);
            y += RowHeight;
        }

        // Snippets always start below the tree band, whatever the number of tree rows.
        y = treeBottom + Gap;
        _snippetsTitle.Arrange(SKRect.Create(left, y, innerWidth, 16));
        y += 20;
        foreach ((TextBlock row, _) in _snippetRows)
        {
            // Snippet rows are clipped at the page bottom minus Pad instead of at a band.
            row.Arrange(y + RowHeight <= Bounds.Bottom - Pad ? SKRect.Create(left, y, innerWidth, RowHeight) : SKRect.Empty);
            y += RowHeight;
        }

        x += listWidth + SplitterHit;

        // ---- Properties pane, read from the right so it always shows -------
        float propWidth = Math.Clamp(_propWidth, PropMin, PropMax);
        // The inspector is placed from the right edge before the middle is sized, so it keeps its
        // full clamped width and the middle column absorbs any shortfall.
        _inspector.Arrange(SKRect.Create(right - propWidth, Bounds.Top, propWidth, Bounds.Height));
        right -= propWidth + SplitterHit;
        // Example: bounds 0 to 1200 with default widths give x = 248 + 7 = 255 and right = 1200 -
        // 312 - 7 = 881, so MiddleWidth is 626. The toolbar stays full (at least 480), but the
        // picker hides (below 660).
        MiddleWidth = Math.Max(0, right - x);

        // ---- Toolbar: Run all, Stop, overflow, connection -------------------
        float tx = x + Pad;
        float ty = Bounds.Top + Pad;
        // Each step is the button width plus an 8-pixel gap: 92 + 8 = 100 for Run all and 80 + 8 =
        // 88 for Stop.
        _runAll.Arrange(SKRect.Create(tx, ty, 92, 28));
        tx += 100;
        _stop.Arrange(SKRect.Create(tx, ty, 80, 28));
        tx += 88;

        // Below ToolbarFull the in-line connection picker is hidden.
        if (ToolbarCondensed)
        {
            _overflow.Arrange(SKRect.Create(tx, ty, ToolbarHeight, 28));
            _connection.Arrange(SKRect.Empty);
        }
        else
        {
            _overflow.Arrange(SKRect.Create(tx, ty, ToolbarHeight, 28));
            // The 36-wide overflow button plus an 8-pixel gap gives 44.
            tx += 44;

            _connection.Arrange(MiddleWidth >= ConnectionPickerAbove
                ? SKRect.Create(tx, ty, 180, 28)
                : SKRect.Empty);
        }

        // ---- The editor, then the buttons on its queue strip ----------------
        ty += ToolbarHeight;
        // The editor fills the rest of the middle column below the toolbar, with its height
        // floored at zero.
        _notebook.Arrange(SKRect.Create(x, ty, MiddleWidth, Math.Max(0, Bounds.Bottom - ty)));

        // The strip bounds are read after the editor is arranged, and an empty strip hides both
        // queue buttons.
        SKRect strip = _notebook.QueueStripBounds;
        if (!strip.IsEmpty)
        {
            // Cancel is right-aligned inside Pad. Resume is 90 wide and sits 98 further left,
            // leaving an 8-pixel gap, and appears only while the queue is held.
            float cancelX = strip.Right - Pad - 120;
            _queueCancel.Arrange(SKRect.Create(cancelX, strip.Top + 3, 120, strip.Height - 6));
            cancelX -= 98;
            _queueResume.Arrange(_notebook.Queue.IsHeld
                ? SKRect.Create(cancelX, strip.Top + 3, 90, strip.Height - 6)
                : SKRect.Empty);
        }
        else
        {
            _queueResume.Arrange(SKRect.Empty);
            _queueCancel.Arrange(SKRect.Empty);
        }

        base.Layout();
    }

    private void OpenOverflow()
    {
        // Without a scene no menu opens.
        UiScene? scene = Scene;
        if (scene is null)
        {
            return;
        }
        // A fresh item list is anchored at the overflow button's bottom-left corner.
        scene.OpenContextMenu(OverflowMenu().ToList(), new SKPoint(_overflow.Bounds.Left, _overflow.Bounds.Bottom));
    }

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth
    {
        // When no positive collapse width has been set, the page's current width is used instead.
        get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width;
        set => _collapseWidth = value;
    }

    private float _collapseWidth;

    private bool _treeDirty;

    /// <summary>Whether the search changed since the last refresh.</summary>
    public bool TreeNeedsRefresh => _treeDirty;

    /// <summary>
    /// Stacks an inspector tab's parts top to bottom.
    /// </summary>
    private sealed class InspectorBody : Panel
    {
        /// <summary>
        /// Each FactsGrid takes its preferred height and any other part takes a fixed 40, with Gap
        /// between them. Example: a grid preferring 120 sits at Top + 10, and the note sits at Top
        /// + 138.
        /// </summary>
        public override void Layout()
        {
            // Match the order the parts were added in at construction.
            float y = Bounds.Top + NotebooksPage.Pad;
            foreach (UiElement part in Children)
            {
                float height = part is FactsGrid facts ? facts.PreferredHeight : 40;
                part.Arrange(SKRect.Create(Bounds.Left + NotebooksPage.Pad, y, Math.Max(0, Bounds.Width - NotebooksPage.Pad * 2), height));
                y += height + NotebooksPage.Gap;
            }
            base.Layout();
        }
    }
}
