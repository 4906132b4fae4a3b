/*
 * Builds the Workflows page: a header row of title, document name, status, Save and Fit buttons
 * and a zoom label, a library on the left, the canvas with its validation footer in the middle,
 * and a tabbed side panel holding the inspector, run pane and event log on the right. The
 * constructor forwards child events to the page's own events and ties children to each other.
 * Name, description, file path, graph counts and the warning count are gathered into the
 * inspector's summary by RefreshSummary whenever one of them changes. Layout recomputes every
 * bound from the page's width, and the two splitters store a width the user dragged to and then
 * re-run Layout.
 */
using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// The Workflows page: the live canvas with its validation footer, beside a library,
/// an inspector, a run pane and an event log.
/// </summary>
    public sealed class ChatWorkflowsPage : Panel
    {
        private readonly Label _title = new() { Text = "Workflows" };
        /// <summary>
        /// Backs DocumentName; Layout also folds this text into the title when the page is narrow.
        /// </summary>
        private readonly Label _name = new();
        private readonly Label _status = new();
        private readonly Button _save = new() { Text = "Save", Variant = ButtonVariant.Primary };
        private readonly Button _fit = new() { Text = "Fit", Variant = ButtonVariant.Secondary };
        private readonly Label _zoom = new();

        public WorkflowCanvas Canvas { get; } = new();
        public WorkflowLibraryPanel Library { get; } = new();
        public WorkflowInspector Inspector { get; } = new();
        public WorkflowRunPane RunPane { get; } = new();
        public WorkflowEventsPane EventsPane { get; } = new();
        /// <summary>
        /// Tab order is fixed in the constructor (Properties 0, Run 1, Events 2), and ShowRunTab
        /// and ShowEventsTab depend on those indices.
        /// </summary>
        public TabControl SidePanel { get; } = new();
        public WorkflowValidationFooter Footer { get; } = new();

        public event Action<WorkflowSelection>? SelectionChanged;
        public event Action? RunRequested;
        public event Action? RunStopRequested;
        public event Action<string>? WorkflowOpenRequested;
        public event Action? NewWorkflowRequested;
        public event Action<string, WorkflowRowAction>? RowActionRequested;

        /// <summary>Raised for every change made on the canvas or in the inspector.</summary>
        public event Action<WorkflowEdit>? Edited;

        /// <summary>Raised when the Properties tab edits the name or description.</summary>
        public event Action<WorkflowSummary>? WorkflowEdited;

        /// <summary>Widths of the two panes when the user has dragged a splitter; null while only the defaults apply.</summary>
        private float? _libraryUserWidth;

        /// <summary>
        /// Measured from the page's right edge, whereas the library's width is measured from its
        /// left edge.
        /// </summary>
        private float? _inspectorUserWidth;
        /// <summary>
        /// Built in the constructor rather than in a field initializer, because their callbacks use
        /// the page's Bounds and Layout.
        /// </summary>
        private readonly PaneSplitter _librarySplitter;
        private readonly PaneSplitter _inspectorSplitter;

        /// <summary>A thin draggable strip between two panes: hover it, drag it left or right.</summary>
        private sealed class PaneSplitter : UiElement
        {
            /// <summary>
            /// Receives the pointer's X, which the page's callbacks compare directly against its
            /// own Bounds.
            /// </summary>
            private readonly Action<float> _dragTo;

            public PaneSplitter(Action<float> dragTo)
            {
                _dragTo = dragTo;
                Cursor = CursorType.ResizeHorizontal;
            }

            protected override void OnPointerMove(PointerEvent e)
            {
                // Resizes only while the button is held, so hovering never moves a pane; each move
                // runs a full page Layout.
                if (IsPressed) _dragTo(e.Position.X);
            }

            protected override void OnDraw(SkiaSharp.SKCanvas canvas)
            {
                var theme = Theme.Current;
                using var paint = new SkiaSharp.SKPaint
                {
                    Color = IsPressed ? theme.Color.Accent : IsHovered ? theme.Color.TextMuted : theme.Color.Border,
                    IsAntialias = true
                };
                var cx = Bounds.MidX;
                var cy = Bounds.MidY;
                // A 2 by 24 rounded grip centred in the splitter's 6-wide strip, coloured by
                // state: accent while pressed, muted while hovered, border otherwise.
                var grip = SkiaSharp.SKRect.Create(cx - 1f, cy - 12f, 2f, 24f);
                canvas.DrawRoundRect(grip, 1f, 1f, paint);
            }
        }

        private string _description = "";
        private string _filePath = "";
        private bool _nothingOpen;

        /// <summary>When no canvas is loaded, the empty state in place of the diagram.</summary>
        public bool NothingOpen
        {
            get => _nothingOpen;
            set
            {
                // Pushes the flag to the inspector and the footer's guidance; it does not re-run
                // Layout.
                _nothingOpen = value;
                Inspector.NothingOpen = value;
                Footer.Guidance = value;
            }
        }
        public string StatusText { get => _status.Text; set => _status.Text = value; }
        /// <summary>
        /// Number of Warning-severity issues from the last SetValidation; other severities are not
        /// counted. It is reported in the inspector summary.
        /// </summary>
        private int _warningCount;

        public ChatWorkflowsPage()
        {
            _title.FontSize = 18f;
            _name.FontSize = 11.5f;
            _status.FontSize = 11.5f;
            _zoom.FontSize = 11f;

            Children.Add(_title); Children.Add(_name); Children.Add(_status);
            Children.Add(_save); Children.Add(_fit); Children.Add(_zoom);
            Children.Add(Library); Children.Add(Canvas); Children.Add(SidePanel); Children.Add(Footer);

            // Library width is the pointer X minus the page's left edge, and inspector width is
            // the right edge minus X. For example, with Left 0 and a drag to 220, the library
            // becomes 220. Layout still clamps both values.
            _librarySplitter = new PaneSplitter(x => { _libraryUserWidth = x - Bounds.Left; Layout(); });
            _inspectorSplitter = new PaneSplitter(x => { _inspectorUserWidth = Bounds.Right - x; Layout(); });
            Children.Add(_librarySplitter);
            Children.Add(_inspectorSplitter);

            SidePanel.Tabs.Add(new TabItem { Header = "Properties", Content = Inspector });
            SidePanel.Tabs.Add(new TabItem { Header = "Run", Content = RunPane });
            SidePanel.Tabs.Add(new TabItem { Header = "Events", Content = EventsPane });

            _fit.Clicked += () => Canvas.FitToView();
            // Forwards to SaveWorkflowRequested, which is declared further down.
            _save.Clicked += () => SaveWorkflowRequested?.Invoke();
            // The Run tab is selected before RunRequested is raised, so the run pane is already
            // visible when handlers start the run.
            Footer.RunRequested += () =>
            {
                ShowRunTab();
                RunRequested?.Invoke();
            };
            Footer.RunStopRequested += () => RunStopRequested?.Invoke();
            // The footer shows itself as busy for as long as the run pane reports that a run is in
            // progress.
            RunPane.RunStateChanged += running => Footer.Busy = running;
            Library.WorkflowSelected += id => WorkflowOpenRequested?.Invoke(id);
            Library.NewWorkflowRequested += () => NewWorkflowRequested?.Invoke();
            Library.RowActionRequested += (id, action) => RowActionRequested?.Invoke(id, action);
            Canvas.Edited += e => Edited?.Invoke(e);
            Inspector.Edited += e => Edited?.Invoke(e);
            // The name is set before the description. Setting the description refreshes the
            // summary, so the summary already carries the new name when WorkflowEdited is raised.
            Inspector.WorkflowEdited += summary =>
            {
                DocumentName = summary.Name;
                WorkflowDescription = summary.Description;
                WorkflowEdited?.Invoke(summary);
            };
            // A node issue takes priority over an edge issue, and only a node is also centred on
            // screen. An issue with neither id changes nothing.
            Footer.IssueSelected += issue =>
            {
                if (issue.NodeId is { } nodeId)
                {
                    Canvas.SetSelection(new WorkflowSelection([nodeId], []));
                    Canvas.CenterOn(nodeId);
                }
                else if (issue.EdgeId is { } edgeId)
                    Canvas.SetSelection(new WorkflowSelection([], [edgeId]));
            };
            Canvas.ZoomChanged += _ => UpdateZoomLabel();
            // The inspector is updated from the canvas's current graph before listeners hear of
            // the selection.
            Canvas.SelectionChanged += selection =>
            {
                Inspector.Show(Canvas.Graph, selection);
                SelectionChanged?.Invoke(selection);
            };
            // Sets the label once at start-up; after that, ZoomChanged keeps it current.
            UpdateZoomLabel();
        }

        /// <summary>
        /// Gives the footer the full list, then recounts warnings and rebuilds the summary. An
        /// empty list resets the count to 0.
        /// </summary>
        public void SetValidation(IReadOnlyList<WorkflowIssue> issues)
        {
            Footer.SetValidation(issues);
            _warningCount = issues.Count(i => i.Severity == WorkflowIssueSeverity.Warning);
            RefreshSummary();
        }

        /// <summary>Show the Run tab, so the user sees that their run started.</summary>
        public void ShowRunTab()
        {
            // Index 1 is the Run tab, by the order the tabs were added in the constructor.
            SidePanel.SelectedIndex = 1;
            Layout();
        }

        /// <summary>Show the Events tab, so the user can read the log rather than hunt for it.</summary>
        public void ShowEventsTab()
        {
            SidePanel.SelectedIndex = 2;
            Layout();
        }

        /// <summary>The header of the selected tab.</summary>
        public string SelectedTabForTest =>
            SidePanel.SelectedIndex >= 0 && SidePanel.SelectedIndex < SidePanel.Tabs.Count
                ? SidePanel.Tabs[SidePanel.SelectedIndex].Header
                : "";

        /// <summary>
        /// Setting this does not refresh the summary by itself. Callers such as SetGraph and the
        /// WorkflowEdited handler call RefreshSummary afterwards.
        /// </summary>
        public string DocumentName { get => _name.Text; set => _name.Text = value; }

        /// <summary>The workflow's description, shown in the inspector.</summary>
        public string WorkflowDescription
        {
            get => _description;
            set
            {
                _description = value;
                RefreshSummary();
            }
        }

        /// <summary>The file the workflow lives in, relative to its root.</summary>
        public string WorkflowFilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                RefreshSummary();
            }
        }

        /// <summary>
        /// The graph is assigned first, because fitting, the summary and the inspector all read it.
        /// The zoom label is refreshed after FitToView has run.
        /// </summary>
        public void SetGraph(WorkflowGraph graph, string documentName)
        {
            Canvas.Graph = graph;
            DocumentName = documentName;
            Canvas.ClearSelection();
            Canvas.FitToView();
            RefreshSummary();
            Inspector.Show(graph, WorkflowSelection.None);
            UpdateZoomLabel();
        }

        /// <summary>
        /// Takes a snapshot of the current values; it has to be called again after any of them
        /// changes.
        /// </summary>
        private void RefreshSummary() =>
            Inspector.Summary = new WorkflowSummary(
                DocumentName, WorkflowDescription, WorkflowFilePath,
                Canvas.Graph.Nodes.Count, Canvas.Graph.Edges.Count, _warningCount);

        public string ZoomLabelForTest => _zoom.Text;

        /// <summary>The title label's text.</summary>
        public string TitleForTest => _title.Text;

        /// <summary>The header's save button.</summary>
        public Button SaveButtonForTest => _save;

        /// <summary>The header's fit button.</summary>
        public Button FitButtonForTest => _fit;

        /// <summary>The header's zoom label.</summary>
        public Label ZoomControlForTest => _zoom;

        /// <summary>The splitter between the library and the canvas.</summary>
        public UiElement LibrarySplitterForTest => _librarySplitter;

        /// <summary>The splitter between the canvas and the side panel.</summary>
        public UiElement InspectorSplitterForTest => _inspectorSplitter;

        /// <summary>Raised when the Save button is clicked.</summary>
        public event Action? SaveWorkflowRequested;

        public override void Layout()
        {
            var padding = 24f;
            // Despite its name, this holds the left X of the padded content area.
            var width = Bounds.Left + padding;
            var contentWidth = Math.Max(0f, Bounds.Width - padding * 2f);
            var y = Bounds.Top + padding;

            // Below 760 wide, the title becomes "Workflows › name", the name and status labels are
            // hidden, and the library and side panel collapse to zero width.
            var narrow = Bounds.Width < 760f;
            _title.Text = narrow && _name.Text.Length > 0 ? $"Workflows › {_name.Text}" : "Workflows";

            // The buttons are right-aligned, and each shrinks when space runs out. With
            // Bounds.Width 1000, contentWidth is 952, giving zoom 56, fit 52 and save 60, placed
            // right to left with 8 between them.
            var zoomWidth = Math.Min(56f, contentWidth);
            var fitWidth = Math.Min(52f, Math.Max(0f, contentWidth - zoomWidth - 8f));
            var saveWidth = Math.Min(60f, Math.Max(0f, contentWidth - zoomWidth - fitWidth - 16f));
            _title.Bounds = SkiaSharp.SKRect.Create(width, y, narrow ? Math.Max(0f, contentWidth - saveWidth - fitWidth - zoomWidth - 24f) : Math.Min(160f, contentWidth), 26f);
            // This is the room left after the 168-wide title column, the buttons and their gaps.
            // At 952 that is 952-168-60-52-56-32 = 584, so the name gets 200 and the status
            // 584-200-8 = 376.
            var descWidth = Math.Max(0f, contentWidth - 168f - saveWidth - fitWidth - zoomWidth - 32f);
            var nameWidth = narrow ? 0f : Math.Min(200f, descWidth);
            _name.Bounds = narrow ? SkiaSharp.SKRect.Empty : SkiaSharp.SKRect.Create(width + 168f, y + 3f, nameWidth, 20f);
            _status.Bounds = narrow ? SkiaSharp.SKRect.Empty : SkiaSharp.SKRect.Create(width + 168f + nameWidth + 8f, y + 3f, Math.Max(0f, descWidth - nameWidth - 8f), 20f);
            _save.Bounds = SkiaSharp.SKRect.Create(width + contentWidth - zoomWidth - 8f - fitWidth - 8f - saveWidth, y, saveWidth, 26f);
            _fit.Bounds = SkiaSharp.SKRect.Create(width + contentWidth - zoomWidth - 8f - fitWidth, y, fitWidth, 26f);
            _zoom.Bounds = SkiaSharp.SKRect.Create(width + contentWidth - zoomWidth, y + 3f, zoomWidth, 20f);
            y += 26f + 12f;

            // The default width is min(180, 18% of the width), clamped between 160 and the width
            // minus the side panel minus 320. The side panel width comes from the previous Layout,
            // because it is set further down. At 1200 wide with a 300-wide panel: 216 becomes 180,
            // within [160, 580], so the result is 180.
            var libraryWidth = narrow
                ? 0f
                : Math.Clamp(_libraryUserWidth ?? Math.Min(180f, Bounds.Width * 0.18f), 160f, Math.Max(160f, Bounds.Width - SidePanel.Bounds.Width - 320f));
            Library.Bounds = libraryWidth > 0
                ? SkiaSharp.SKRect.Create(Bounds.Left, y, libraryWidth, Math.Max(0, Bounds.Bottom - y))
                : SkiaSharp.SKRect.Empty;
            // The default is 26% of the width, held to 240..300. A dragged value is capped so that
            // at least 320 stays for the canvas whenever the page is wide enough. At 1200 wide,
            // 312 becomes 300, and the cap is 1200-180-320 = 700.
            var inspectorWidth = Bounds.Width < 760f
                ? 0f
                : Math.Clamp(
                    _inspectorUserWidth ?? Math.Max(240f, Math.Min(300f, Bounds.Width * 0.26f)),
                    240f,
                    Math.Max(240f, Bounds.Width - libraryWidth - 320f));
            SidePanel.Bounds = SkiaSharp.SKRect.Create(Bounds.Right - inspectorWidth, y, inspectorWidth, Math.Max(0, Bounds.Bottom - y));
            var dividerHeight = Math.Max(0f, Bounds.Bottom - y);
            // Each splitter is 6 wide and centred on its pane boundary, 3 on either side. While
            // its pane is hidden, the splitter is empty and so cannot be dragged.
            _librarySplitter.Bounds = libraryWidth > 0
                ? SkiaSharp.SKRect.Create(Bounds.Left + libraryWidth - 3f, y, 6f, dividerHeight)
                : SkiaSharp.SKRect.Empty;
            _inspectorSplitter.Bounds = inspectorWidth > 0
                ? SkiaSharp.SKRect.Create(Bounds.Right - inspectorWidth - 3f, y, 6f, dividerHeight)
                : SkiaSharp.SKRect.Empty;

            var canvasWidth = Math.Max(0f, Bounds.Width - libraryWidth - inspectorWidth);
            // The footer gets its preferred height but never more than the space below the header.
            // The canvas takes whatever height is left above it.
            var footerHeight = Math.Min(Footer.PreferredHeight, Math.Max(0f, Bounds.Bottom - y));
            Canvas.Bounds = SkiaSharp.SKRect.Create(
                Bounds.Left + libraryWidth, y, canvasWidth, Math.Max(0, Bounds.Bottom - y - footerHeight));
            Footer.Bounds = SkiaSharp.SKRect.Create(Bounds.Left + libraryWidth, Bounds.Bottom - footerHeight, canvasWidth, footerHeight);
            // Runs last, once every child's bounds have been set.
            base.Layout();
        }

        /// <summary>
        /// Formats the zoom as a whole percent, so Zoom 1.25 shows as "125%".
        /// </summary>
        private void UpdateZoomLabel() => _zoom.Text = $"{Canvas.Zoom * 100:0}%";
    }
