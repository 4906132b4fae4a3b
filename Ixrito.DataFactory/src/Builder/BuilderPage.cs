namespace Ixrito.DataFactory.Builder;

using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.Application;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Pipelines;
using SkiaSharp;

// The builder surface. It composes existing controls and builds no part of its own.
// Activities are drawn as a node-and-edge canvas, in their creation order.
//
// The right panel is a row of tabs stretched across it: the selected activity's
// notebook, its inputs and outputs, and its settings.
/// <summary>The builder's surface: canvas, notebook, inspector, bottom panel.</summary>
public sealed class BuilderPage : Panel, ICollapseAware
{
    private const float Pad = 12;
    private const float Gap = 8;
    private const float ToolbarH = 36;
    private const float TabH = 34;

    /// <summary>The node palette's width.</summary>
    public const float NavigatorWidth = 236;

    /// <summary>Below this width the node palette is hidden.</summary>
    public const float NavigatorFoldBelow = 1100;

    /// <summary>The properties panel's width.</summary>
    public const float InspectorWidth = 380;

    /// <summary>The properties panel collapsed to its rail.</summary>
    public const float InspectorRail = 44;

    /// <summary>Below this width the properties panel collapses to its rail.</summary>
    public const float InspectorRailBelow = 1400;

    /// <summary>The bottom panel's height.</summary>
    public const float BottomHeight = 180;

    /// <summary>The bottom panel's height collapsed to its tab strip.</summary>
    public const float BottomCollapsed = 36;

    private readonly PipelineFlow _flow = new();

    private readonly TextBlock _navTitle = new() { FontSize = 11, Bold = true, Text = "ACTIVITIES" };
    private readonly List<TextBlock> _classes = [];
    private readonly Button _askChat = new() { Text = "Ask Chat", Glyph = IconGlyph.Agent, Variant = ButtonVariant.Primary };

    private readonly Button _undo = new() { Text = "Undo", Variant = ButtonVariant.Ghost };
    private readonly Button _redo = new() { Text = "Redo", Variant = ButtonVariant.Ghost };

    // The canvas controls.
    private readonly Button _zoomOut = new() { Text = "−", Variant = ButtonVariant.Ghost };
    private readonly Button _zoomIn = new() { Text = "+", Variant = ButtonVariant.Ghost };
    private readonly Button _fit = new() { Text = "Fit", Variant = ButtonVariant.Ghost };
    private readonly TextBlock _zoomLabel = new() { FontSize = 12 };

    // The chevron is the properties panel's own collapse handle and stays drawn while railed.
    private readonly Button _inspectorChevron = new() { Text = "›", Variant = ButtonVariant.Ghost };
    private readonly TabControl _inspectorTabs = new();
    private readonly TabControl _bottomTabs = new();

    private readonly FactsGrid _io = new() { LabelWidth = 120 };
    private readonly FactsGrid _settings = new() { LabelWidth = 140 };
    private readonly FactsGrid _parameters = new() { LabelWidth = 140 };

    /// <summary>The Notebook tab's own kernel — selecting a node rebinds its cells.</summary>
    private readonly Notebook _notebook = new(null);

    private readonly Button _nbRunAll = new() { Text = "Run all", Glyph = IconGlyph.Play, Variant = ButtonVariant.Primary };
    private readonly Button _nbInterrupt = new() { Text = "Interrupt", Glyph = IconGlyph.Stop, Variant = ButtonVariant.Ghost };
    private readonly Button _nbRestart = new() { Glyph = IconGlyph.Refresh, Tooltip = "Restart kernel", Variant = ButtonVariant.Ghost };
    private readonly Button _nbClear = new() { Glyph = IconGlyph.Trash, Tooltip = "Clear outputs", Variant = ButtonVariant.Ghost };

    /// <summary>Shown when the selected node has no notebook of its own.</summary>
    private readonly TextBlock _draftNote = new() { FontSize = 12.5f };

    /// <summary>
    /// One notebook per node, kept across re-selection, so a cell's output survives the
    /// panel rebinding to another node.
    /// </summary>
    private readonly Dictionary<string, List<NotebookCell>> _cellsByNode = new(StringComparer.Ordinal);

    /// <summary>
    /// The node the notebook is bound to. Starts at a value no node id takes, so that
    /// "nothing selected" is still bound the first time.
    /// </summary>
    private string? _boundNodeId = "\0unbound";

    private readonly TextBlock _validation = new() { FontSize = 12.5f };

    public event Action<string?>? AskChatRequested;
    public event Action? TriggerRequested;
    public event Action<PipelineGraph>? GraphEdited;

    public BuilderPage()
    {
        _inspectorTabs.Tabs.AddRange(
        [
            // The notebook is what the inspector shows: select a node, get its kernel.
            new TabItem { Header = "Notebook", Content = WrapNotebook(_draftNote, [_nbRunAll, _nbInterrupt, _nbRestart, _nbClear], _notebook) },
            new TabItem { Header = "Input / output", Content = Wrap(_io) },
            new TabItem { Header = "Settings", Content = Wrap(_settings) },
        ]);
        _bottomTabs.Tabs.AddRange(
        [
            new TabItem { Header = "Parameters", Content = Wrap(_parameters) },
            new TabItem { Header = "Variables", Content = Wrap(new TextBlock { FontSize = 12.5f, Text = "No variables declared." }) },
            new TabItem { Header = "Validation", Content = Wrap(_validation) },
        ]);

        // Every notebook action rebinds, but BindNotebook returns early for the same node, so the
        // cells being run are not reset by it.
        _nbRunAll.Clicked += () => { _notebook.Queue.Enqueue(_notebook.Cells); Rebind(); };
        _nbInterrupt.Clicked += () => { _notebook.Queue.Stop(); Rebind(); };
        _nbRestart.Clicked += () =>
        {
            _notebook.Queue.Reset();
            foreach (var cell in _notebook.Cells) cell.ClearOutput();
            Rebind();
        };
        _nbClear.Clicked += () =>
        {
            foreach (var cell in _notebook.Cells) cell.Outputs.Clear();
            Rebind();
        };
        _notebook.RunCellRequested += cell => { _notebook.Queue.Enqueue([cell]); Rebind(); };

        // One runner, whether "Run all" or a cell's own button asked; a run repaints on each change.
        _notebook.Queue.Changed += Rebind;

        _undo.Clicked += () => { _editor?.Undo(); Rebind(); };
        _redo.Clicked += () => { _editor?.Redo(); Rebind(); };
        _zoomIn.Clicked += () => { _flow.ZoomIn(); UpdateZoomLabel(); };
        _zoomOut.Clicked += () => { _flow.ZoomOut(); UpdateZoomLabel(); };
        _fit.Clicked += () => { _flow.Fit(); UpdateZoomLabel(); };
        // Toggling the flag relayouts at once; no Rebind is needed because no content changes.
        _inspectorChevron.Clicked += () => { _railedByChoice = !_railedByChoice; Layout(); };
        _askChat.Clicked += () => AskChatRequested?.Invoke(_flow.SelectedId);

        _flow.SelectionChanged += _ => Rebind();
        _flow.TriggerRequested += () => TriggerRequested?.Invoke();

        // The "+" on an edge — insert a new activity there.
        _flow.InsertRequested += beforeId => { _editor?.InsertBefore(beforeId, "New activity"); Rebind(); };

        // A name edit the canvas has just committed.
        _flow.RenameCommitted += (id, title) => { _editor?.Rename(id, title); Rebind(); };

        // The menu is built once; its handlers read the selection at click time, so they act on
        // whichever node is selected then.
        _flow.ContextMenu = NodeMenu().ToList();

        foreach (UiElement child in new UiElement[]
        {
            _navTitle, _askChat, _undo, _redo, _zoomOut, _zoomIn, _fit, _zoomLabel,
            _flow, _inspectorChevron, _inspectorTabs, _bottomTabs,
        })
        {
            Children.Add(child);
        }

        UpdateZoomLabel();
    }

    /// <summary>Wraps a panel's own drawing in a margin.</summary>
    private static Panel Wrap(UiElement child) => new TabBody(child);

    /// <summary>The notebook tab's composition; see <see cref="NotebookTabBody"/>.</summary>
    private static Panel WrapNotebook(TextBlock note, Button[] actions, Notebook document) =>
        new NotebookTabBody(note, actions, document).Mount();

    /// <summary>A tab's own body — its child inset on both axes.</summary>
    private sealed class TabBody : Panel
    {
        private const float Inset = 10;

        public TabBody(UiElement child)
        {
            Children.Add(child);
        }

        public override void Layout()
        {
            // Clamped to zero so a body narrower than both insets does not produce a negative
            // size; then children get an empty rect.
            var w = Math.Max(0, Bounds.Width - Inset * 2);
            var h = Math.Max(0, Bounds.Height - Inset * 2);
            foreach (var c in Children)
                c.Arrange(w > 0 && h > 0
                    ? SKRect.Create(Bounds.Left + Inset, Bounds.Top + Inset, w, h)
                    : SKRect.Empty);
            base.Layout();
        }
    }

    /// <summary>
    /// The notebook tab: the standard padded shape, with the action strip in the header
    /// band and the notebook in the body below it, or only the note when one is set.
    /// </summary>
    private sealed class NotebookTabBody(TextBlock note, Button[] actions, Notebook document) : Panel
    {
        private const float Inset = 10;
        private const float ActionH = 26;
        private const float Gap = 6;

        public NotebookTabBody Mount()
        {
            Children.Add(note);
            foreach (var action in actions) Children.Add(action);
            Children.Add(document);
            return this;
        }

        private static float LabelledWidth(Button action)
        {
            // Icon-only buttons get a square of ActionH; labelled ones at least 70, e.g. measured
            // 80 gives 100.
            return action.Text.Length == 0 ? ActionH : Math.Max(70, action.MeasuredWidth + 20);
        }

        public override void Layout()
        {
            var x = Bounds.Left + Inset;
            var w = Math.Max(0, Bounds.Width - Inset * 2);
            var y = Bounds.Top + Inset;

            // With no room, every child is given an empty rect so nothing is drawn at a stale
            // position.
            if (w <= 0 || Bounds.Height <= 0)
            {
                foreach (var child in Children) child.Arrange(SKRect.Empty);
                base.Layout();
                return;
            }

            // A non-empty note replaces the whole body; the actions and notebook are hidden, not
            // just pushed down.
            if (note.Text.Length > 0)
            {
                note.Arrange(SKRect.Create(x, y, w, 40));
                foreach (var action in actions) action.Arrange(SKRect.Empty);
                document.Arrange(SKRect.Empty);
                base.Layout();
                return;
            }
            note.Arrange(SKRect.Empty);

            var ax = x;
            foreach (var action in actions)
            {
                var aw = LabelledWidth(action);
                action.Arrange(SKRect.Create(ax, y, aw, ActionH));
                ax += aw + Gap;
            }

            // The document starts below the action strip: for a top of 100, 100 + 10 + 26 + 6 =
            // 142.
            var docTop = y + ActionH + Gap;
            document.Arrange(SKRect.Create(x, docTop, w, Math.Max(0, Bounds.Bottom - docTop - Inset)));
            base.Layout();
        }
    }

    public PipelineFlow Flow => _flow;
    public FactsGrid SettingsFacts => _settings;
    public FactsGrid ParameterFacts => _parameters;
    public Button UndoButton => _undo;
    public Button RedoButton => _redo;
    public Button AskChatButton => _askChat;
    public Button ZoomInButton => _zoomIn;
    public Button ZoomOutButton => _zoomOut;
    public Button FitButton => _fit;
    public Button InspectorChevron => _inspectorChevron;
    public TabControl InspectorTabs => _inspectorTabs;
    public TabControl BottomTabs => _bottomTabs;
    public Notebook Notebook => _notebook;
    public Button NotebookRunAllButton => _nbRunAll;
    public Button NotebookRestartButton => _nbRestart;
    public IReadOnlyList<Button> NotebookActions => [_nbRunAll, _nbInterrupt, _nbRestart, _nbClear];

    /// <summary>Whether the note is showing instead of the cells.</summary>
    public bool ShowsDraftNote => _draftNote.Text.Length > 0;

    /// <summary>The right panel has been collapsed by its chevron.</summary>
    private bool _railedByChoice;
    /// <summary>
    /// Either cause rails the panel; the chevron only toggles its own flag, so it cannot open a
    /// panel railed by width.
    /// </summary>
    public bool InspectorRailed => _railedByChoice || RailedByWidth;

    /// <summary>Whether the container, not the chevron, is what is railing the panel.</summary>
    private bool RailedByWidth => CollapseWidth > 0 && CollapseWidth < InspectorRailBelow;
    /// <summary>
    /// Unlike the rail check this has no zero guard, so before the first arrange the palette counts
    /// as folded.
    /// </summary>
    public bool NavigatorFolded => CollapseWidth < NavigatorFoldBelow;

    /// <summary>
    /// The container's width this element collapses by. Until a positive width is set,
    /// the element's own width is used.
    /// </summary>
    public float CollapseWidth
    {
        // For example, with no container width set and Bounds 1200 wide, 1200 is used: the palette
        // shows (at least 1100) and the panel rails (below 1400).
        get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width;
        set => _collapseWidth = value;
    }
    private float _collapseWidth;

    private GraphEditor? _editor;

    public PipelineGraph? Graph => _editor?.Graph;

    /// <summary>Load the page for a pipeline: its graph and its properties.</summary>
    public void Show(PipelineGraph graph, PipelineDetail? pipeline = null)
    {
        // A detail for a different pipeline than the graph is dropped, so the Settings tab never
        // shows another pipeline's referral target or timeout.
        _pipeline = pipeline != null && pipeline.Id == graph.PipelineId ? pipeline : null;
        _editor = new GraphEditor(graph);
        // The handler captures this editor, not the field, so an editor replaced by a later Show
        // still reports its own graph if it raises Changed.
        var busy = _editor;
        busy.Changed += () => GraphEdited?.Invoke(busy.Graph);
        // Selection is cleared before Rebind so no node id from the previous graph is looked up in
        // the new one.
        _flow.Select(null);
        Rebind();
    }

    private PipelineDetail? _pipeline;

    /// <summary>The duration form for the pipeline timeout the settings show.</summary>
    internal static string Duration(TimeSpan t) => $"{(int)t.TotalMinutes}m {t.Seconds:00}s";

    /// <summary>Handles the builder's keyboard shortcuts; returns whether the key was used.</summary>
    public bool HandleKey(KeyEvent e)
    {
        if (_editor is null)
            return false;

        switch (e.Key)
        {
            // Ignored while a name is being edited, so Backspace edits the text instead of
            // deleting the node.
            case Key.Delete or Key.Backspace:
                if (_flow.SelectedId is string selected && _flow.RenamingId == null)
                {
                    _editor.Delete(selected);
                    // The deleted id no longer names a node, so the selection is cleared before
                    // rebinding.
                    _flow.Select(null);
                    Rebind();
                    return true;
                }
                return false;

            // Escape is only claimed while a rename is open; otherwise it falls through to default
            // and is left to others.
            case Key.Escape when _flow.RenamingId != null:
                _flow.CancelRename();
                return true;

            case Key.F2:
                if (_flow.SelectedId is string renaming)
                {
                    _flow.BeginRename(renaming);
                    return true;
                }
                return false;

            // The Shift case must come before the plain shortcut case, since Ctrl+Shift+Z also
            // matches "Z when e.IsShortcut".
            case Key.Z when e.IsShortcut && e.Shift:
                    _editor.Redo();
                    Rebind();
                    return true;
            case Key.Z when e.IsShortcut:
                _editor.Undo();
                Rebind();
                return true;

            case Key.D when e.IsShortcut:
                if (_flow.SelectedId is string duplicated)
                {
                    _editor.Duplicate(duplicated);
                    Rebind();
                    return true;
                }
                return false;

            default:
                return false;
        }
    }
    /// <summary>
    /// The node's context menu: rename, duplicate and delete, plus adding at the end.
    /// </summary>
    public IEnumerable<MenuItem> NodeMenu()
    {
        var rename = new MenuItem { Text = "Rename", ShortcutText = "F2" };
        rename.Clicked += () => { if (_flow.SelectedId is { } id) _flow.BeginRename(id); };

        var duplicate = new MenuItem { Text = "Duplicate", ShortcutText = "Ctrl+D" };
        duplicate.Clicked += () =>
        {
            if (_flow.SelectedId is not { } id) return;
            _editor?.Duplicate(id);
            Rebind();
        };

        var delete = new MenuItem { Text = "Delete", ShortcutText = "Delete" };
        delete.Clicked += () =>
        {
            if (_flow.SelectedId is not { } id) return;
            _editor?.Delete(id);
            _flow.Select(null);
            Rebind();
        };

        var add = new MenuItem { Text = "Add activity at the end" };
        add.Clicked += () => { _editor?.AddAtEnd("New activity"); Rebind(); };

        return [rename, duplicate, delete, MenuItem.Separator(), add];
    }
    private void UpdateZoomLabel() => _zoomLabel.Text = $"{(int)_flow.Zoom}%";

    private void Rebind()
    {
        if (_editor is null)
            return;

        _flow.Graph = _editor.Graph;
        _undo.IsEnabled = _editor.CanUndo;
        _redo.IsEnabled = _editor.CanRedo;

        // The palette's lines are rebuilt from scratch each time, so old TextBlocks are removed
        // from Children before the list is cleared; skipping that would leave stale lines drawn.
        foreach (var line in _classes)
            Children.Remove(line);
        _classes.Clear();
        foreach (var activity in _editor.Graph.Nodes)
        {
            var line = new TextBlock
            {
                FontSize = 12.5f,
                Text = activity.IsDraft ? activity.Title + "   draft" : activity.Title + "   " + activity.ClassName,
            };
            _classes.Add(line);
            Children.Add(line);
        }

        // A node's own kind and lines belong to the selection alone.
        var selectedId = _flow.SelectedId;
        // A selected id missing from the graph yields null and the panels fall back to the empty
        // forms.
        var node = selectedId != null ? _editor.Graph.Node(selectedId) : null;
        _io.Show(node != null
            ?
            [
                ("Class", node.ClassName),
                ("Kind", node.Kind),
                ("Owner", node.IsDraft ? "draft" : "agent"),
                ("Input", node.InputDataset ?? "—"),
                ("Output", node.OutputDataset ?? "—"),
                ("Lines", node.IsDraft ? "—" : node.Lines.ToString()),
            ]
            : [("Input", "—"), ("Output", "—")]);

        // The Settings tab: the selected node's name and type, and the pipeline's
        // referral target and timeout.
        _settings.Show(node != null
            ?
            [
                ("Name", node.Title),
                ("Type", node.Kind),
                ("Referral target", _pipeline?.Container is { Length: > 0 } c ? c : "—"),
                ("Referral timeout", _pipeline is { } p ? Duration(p.Timeout) : "—"),
            ]
            : [("Name", "—")]);

        // No parameters are persisted yet, so the section offers none.
        _parameters.Show(global::System.Array.Empty<(string Name, string Value)>());

        BindNotebook(node);

        var drafts = _editor.Graph.Nodes.Count(n => n.IsDraft);
        // For example, 1 draft gives "1 draft activity awaiting review."; 3 gives "3 draft
        // activities awaiting review."
        _validation.Text = drafts == 0
            ? "No problems found."
            : $"{drafts} draft {(drafts == 1 ? "activity" : "activities")} awaiting review.";

        Layout();
    }

    /// <summary>
    /// Bind the notebook panel to the selected node. With no selection, or a draft
    /// selected, a note is shown instead of cells.
    /// </summary>
    private void BindNotebook(ActivityNode? node)
    {
        var id = node?.Id;
        // Null (no selection) compares unequal to the initial sentinel, so the first bind with
        // nothing selected still sets the note; after that a repeated Rebind for the same node
        // returns here and leaves the running queue and cells alone.
        if (id == _boundNodeId)
            return;
        _boundNodeId = id;

        // Any queued or running cells belong to the previously bound node, so the queue is reset
        // before the cell list is swapped out from under it.
        _notebook.Queue.Reset();
        // Draft and empty selections return below with the notebook left empty, which is why the
        // note, not the cells, is laid out for them.
        _notebook.Cells.Clear();

        if (node is null)
        {
            _draftNote.Text = "Select an activity to see its notebook.";
            return;
        }

        if (node.IsDraft)
        {
            _draftNote.Text = "This activity is a draft. It has never run, so there is nothing to show.";
            return;
        }

        _draftNote.Text = "";
        // The same list instance is reused per node id, so outputs written into those cells while
        // bound stay there when another node is selected and come back on re-selection.
        if (!_cellsByNode.TryGetValue(node.Id, out var cells))
        {
            // Seed a heading cell and a code cell naming the activity's class and size.
            cells = [new() { Kind = NotebookCellKind.Markdown, Source = "## " + node.Title },
                new() { Source = $"// {node.ClassName} — {node.Lines} lines" }];
            _cellsByNode[node.Id] = cells;
        }
        // Cells are copied into the notebook's list rather than the list being replaced; the
        // stored per-node list keeps the cell objects themselves.
        _notebook.Cells.AddRange(cells);
    }

    public override void Layout()
    {
        var top = Bounds.Top + Pad;
        var left = Bounds.Left;
        var right = Bounds.Right;

        if (!NavigatorFolded)
        {
            var x = left + Pad;
            _navTitle.Arrange(SKRect.Create(x, top, NavigatorWidth - Pad * 2, 16));
            var y = top + 22;
            foreach (var line in _classes)
            {
                line.Arrange(SKRect.Create(x, y, NavigatorWidth - Pad * 2, 26));
                y += 26;
            }
            _askChat.Arrange(SKRect.Create(x, Bounds.Bottom - Pad - 28, NavigatorWidth - Pad * 2, 28));
            // The palette's width is taken off the canvas only while it is shown.
            left += NavigatorWidth;
        }
        else
        {
            _navTitle.Arrange(SKRect.Empty);
            foreach (var line in _classes) line.Arrange(SKRect.Empty);
            _askChat.Arrange(SKRect.Empty);
        }

        // When railed only the 44-wide strip is reserved and the canvas widens into the rest.
        var inspectorWidth = InspectorRailed ? InspectorRail : InspectorWidth;
        var inspectorLeft = right - inspectorWidth;

        // The chevron heads the column whether or not its tabs are showing, so the
        // panel can always be opened again.
        _inspectorChevron.Arrange(SKRect.Create(inspectorLeft + 6, top, 28, 28));
        _inspectorTabs.Arrange(InspectorRailed
            ? SKRect.Empty
            : SKRect.Create(inspectorLeft, top + TabH, inspectorWidth, Math.Max(0, Bounds.Bottom - top - TabH - Pad)));
        right = inspectorLeft;

        var toolbarX = left + Pad;
        foreach (var button in new[] { _undo, _redo })
        {
            button.Arrange(SKRect.Create(toolbarX, top, 64, 28));
            toolbarX += 72;
        }
        foreach (var button in new[] { _zoomOut, _zoomIn, _fit })
        {
            button.Arrange(SKRect.Create(toolbarX, top, 40, 28));
            toolbarX += 48;
        }
        _zoomLabel.Arrange(SKRect.Create(toolbarX, top + 6, 56, 18));

        // The bottom panel is pinned below the canvas.
        var bottomTop = Bounds.Bottom - BottomHeight;
        _bottomTabs.Arrange(SKRect.Create(left, bottomTop, Math.Max(0, right - left), BottomHeight));

        // The canvas fills what the toolbar band above and the bottom panel below leave, clamped
        // at zero when the page is too short.
        _flow.Arrange(SKRect.Create(left, top + ToolbarH, Math.Max(0, right - left), Math.Max(0, bottomTop - top - ToolbarH - Gap)));

        base.Layout();
    }
}
