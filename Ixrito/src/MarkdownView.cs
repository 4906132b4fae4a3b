/*
 * Turns a markdown string into a tree of widgets, one top-level view per parsed block, stacked
 * vertically in an inner StackPanel. Each time the source changes, the whole text is parsed again
 * and the new block list is compared with what is already rendered. Matching leading blocks are
 * kept, and the last rendered block may be patched in place. Everything after that is torn down
 * and built again. Three parallel lists plus two sets of heading and code views hold the render
 * state, and the stack's spacing callback reads those sets. Code blocks, quotes, lists and tables
 * get small private panels that lay out and paint their own chrome; wide tables pan horizontally
 * inside a PanSurface.
 */
using Ixrito.Markdown;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Renders a markdown document as a native widget tree.
/// Streaming-friendly: re-parsing the full text and reconciling blocks by prefix is cheap at
/// chat message sizes, and unchanged blocks are not rebuilt.
/// </summary>
public partial class MarkdownView : Panel
{
    [System.ComponentModel.Description("Base body text size; headings scale from it.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>
    /// Gap sizes read by GapBefore; changing any of them through its property forces a full rebuild
    /// via SetDensity.
    /// </summary>
    private float _headingAbove = 20f;
    private float _headingBelow = 7f;
    private float _codeBlockSpacing = 12f;
    /// <summary>
    /// Every heading or code view created through BuildBlock lands here, nested ones in quotes and
    /// lists included; GapBefore tests membership by reference.
    /// </summary>
    private readonly HashSet<UiElement> _headingViews = new();
    private readonly HashSet<UiElement> _codeViews = new();


    /// <summary>
    /// StretchCross and AutoSize let the stack span the view's width and take its height from its
    /// content; Layout reads that height back.
    /// </summary>
    private readonly StackPanel _stack = new() { Spacing = 10f, AutoSize = true, StretchCross = true };
    private string _markdown = "";
    private bool _selectable;
    private float _lineHeight = 1.4f;
    private float _paragraphSpacing = 10f;
    private float _listItemSpacing = 4f;

    // Parallel to _stack.Children — the block prefix currently rendered, so a re-parse can reuse.
    private readonly List<string> _blockSources = new();
    /// <summary>
    /// _blockViews, _blockSources and _blocks always share length and index order with
    /// _stack.Children; Rebuild adds and removes entries in all four together.
    /// </summary>
    private readonly List<UiElement> _blockViews = new();
    private readonly List<MdBlock> _blocks = new();
    /// <summary>
    /// Set only when Rebuild appends new views, and it gates the extra settle passes in Layout;
    /// in-place updates leave it unchanged.
    /// </summary>
    private bool _rebuiltSinceLayout;

    public MarkdownView()
    {
        // Gaps key off the *rendered kind* (heading vs everything else) — the markdown isn't
        // needed, so a streaming re-render with the same prefix never shifts geometry.
        _stack.SpacingBefore = GapBefore;
        Children.Add(_stack);
    }

    /// <summary>
    /// The markdown source. Reassigning reconciles the rendered blocks by prefix — cheap
    /// for append-only streaming.
    /// </summary>
    [System.ComponentModel.Description("The markdown source. Reassigning reconciles the rendered blocks by prefix — cheap for append-only streaming.")]
    public string Markdown
    {
        get => _markdown;
        set
        {
            // The comparison runs before null is mapped to "", so assigning null while the source
            // is already empty still triggers a rebuild.
            if (_markdown == value)
                return;
            _markdown = value ?? "";
            Rebuild();
        }
    }

    /// <summary>Raised with the link URL when rendered text is clicked.</summary>
    public event Action<string>? LinkActivated;

    /// <summary>Default wrap mode for rendered code blocks; each block keeps its own toggle after that.</summary>
    public bool CodeWrapDefault { get; set; }

    /// <summary>
    /// Raised when the user toggles wrap on any code block, carrying the new mode, after
    /// CodeWrapDefault has been updated.
    /// </summary>
    public event Action<bool>? CodeWrapChanged;

    /// <summary>
    /// A snapshot of one table's pan state for tests; PanTo is bound to PanBy, so it moves relative
    /// to the current offset and reports whether anything changed.
    /// </summary>
    public readonly record struct PanProbe(
        bool CanPan,
        float Offset,
        SKRect Bounds,
        Func<float, bool> PanTo,
        SKRect LastCell);

    /// <summary>
    /// The index counts only the pannable blocks among the top-level views, in document order, so
    /// index 0 is the first table; LINQ's ElementAt throws if it is out of range.
    /// </summary>
    public PanProbe TablePanForTest(int index)
    {
        PanSurface surface = _blockViews.OfType<PanSurface>().ElementAt(index);
        return new PanProbe(surface.CanPanForTest, surface.PanOffsetForTest, surface.Bounds,
            surface.PanBy, surface.LastCellForTest);
    }

    public int BlockCountForTest => _blockViews.Count;
    /// <summary>
    /// Builds a new list on every read, taken from the top-level views' current bounds.
    /// </summary>
    public IReadOnlyList<SKRect> BlockBoundsForTest =>
        _blockViews.Select(v => v.Bounds).ToList();

    /// <summary>
    /// Enable per-word selection in every text block of this document.
    /// Copy itself is the app's concern: read <see cref="SelectedText"/> on ⌘C.
    /// </summary>
    public bool Selectable
    {
        get => _selectable;
        set
        {
            if (_selectable == value)
                return;
            _selectable = value;
            // Only the top-level text blocks already built are updated here; blocks built later
            // pick the value up in Rich.
            foreach (var view in _blockViews.OfType<RichTextBlock>())
                view.Selectable = value;
        }
    }

    /// <summary>The selected text of the first top-level text block that holds a selection.</summary>
    public string SelectedText =>
        _blockViews.OfType<RichTextBlock>().FirstOrDefault(v => v.HasSelection)?.SelectedText ?? "";

    /// <summary>
    /// With no explicit Background, the view paints nothing behind its content.
    /// </summary>
    protected override SKColor ResolveBackground(ThemeData theme) =>
        Background is { } b ? b : SKColors.Transparent;

    public override void Layout()
    {
        // The first arrange always runs; the passes below only repeat it after new blocks have
        // been appended.
        _stack.Arrange(Bounds);
        base.Layout();
        // Wrappers can report a wider natural width than the rebuild-time allocation (long rows);
        // extra passes keep arranging/measuring until geometry stops changing, so heights every
        // caller reads — SizeToFit, parents consulting AutoSizeHeight — always match what is drawn.
        for (int pass = 0; _rebuiltSinceLayout && pass < 4; pass++)
        {
            // Each pass compares stack heights: a change under half a pixel ends the loop, and
            // four passes at most cap the cost.
            float before = _stack.Bounds.Height;
            _stack.Arrange(Bounds);
            base.Layout();
            if (Math.Abs(_stack.Bounds.Height - before) < 0.5f)
                break;
        }
        _rebuiltSinceLayout = false;
        // The view's own height is the stack's settled height, while its width stays whatever the
        // parent gave.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _stack.Bounds.Height));
    }

    private void Rebuild()
    {
        // The full text is parsed on every change; reuse is decided only by comparing the Source
        // string of each block.
        MdDocument doc = MarkdownParser.Parse(_markdown);

        // Fast path: rebuild whatever doesn't match from the first diff on.
        int common = 0;
        // Example: rendered sources [A, B, C] and parsed [A, B, C'] give common = 2, which is the
        // last rendered index, so C' is offered to TryUpdateInPlace; if that succeeds, common
        // becomes 3 and nothing is removed or appended.
        while (common < _blockSources.Count && common < doc.Blocks.Count &&
               _blockSources[common] == doc.Blocks[common].Source)
        {
            common++;
        }
        // Only the last rendered block (the one still streaming) is updated in place.
        if (common == _blockViews.Count - 1 &&
            common < doc.Blocks.Count &&
            TryUpdateInPlace(_blockViews[common], _blocks[common], doc.Blocks[common]))
        {
            // The source and model are stored only after the update succeeded, so the next diff
            // compares against what is really on screen.
            _blockSources[common] = doc.Blocks[common].Source;
            _blocks[common] = doc.Blocks[common];
            common++;
        }

        // Tail removal from the first orphan through the last old block.
        for (int i = _blockViews.Count - 1; i >= common; i--)
        {
            // Removed views, nested ones included, are also dropped from _headingViews and
            // _codeViews so those sets only hold views that are still rendered.
            ForgetViews(_blockViews[i]);
            // Removal goes backwards from the end, so earlier indices stay valid while the four
            // parallel collections shrink together.
            _stack.Children.Remove(_blockViews[i]);
            _blockViews.RemoveAt(i);
            _blockSources.RemoveAt(i);
            _blocks.RemoveAt(i);
        }

        // Append the new blocks.
        for (int i = common; i < doc.Blocks.Count; i++)
        {
            // With parsed [A, B', C] against rendered [A, B, C], common stops at 1, so the old
            // views B and C are removed above and B' and C are built fresh here.
            var view = BuildBlock(doc.Blocks[i]);
            _blockViews.Add(view);
            _blockSources.Add(doc.Blocks[i].Source);
            _blocks.Add(doc.Blocks[i]);
            _stack.Children.Add(view);
            _rebuiltSinceLayout = true;
        }
    }

    /// <summary>
    /// Recurses through the children, so headings and code blocks nested in quotes or lists leave
    /// the sets along with their container.
    /// </summary>
    private void ForgetViews(UiElement view)
    {
        _headingViews.Remove(view);
        _codeViews.Remove(view);
        foreach (UiElement child in view.Children)
            ForgetViews(child);
    }

    /// <summary>Update a block view in place when its content types remain compatible.</summary>
    private bool TryUpdateInPlace(UiElement view, MdBlock oldBlock, MdBlock newBlock)
    {
        // Matches on the rendered view type and on both block kinds at once; any other pairing
        // falls through and returns false, which makes Rebuild replace the view.
        switch (view, oldBlock, newBlock)
        {
            // A paragraph has no structure beyond its runs, so swapping them is the whole update.
            case (RichTextBlock text, MdParagraph _, MdParagraph np):
                text.Runs = np.Inlines;
                return true;
            case (RichTextBlock heading, MdHeading oh, MdHeading nh):
            {
                // A heading whose level changed needs a different font size, which is fixed when
                // the view is built, so it is rebuilt instead.
                if (oh.Level != nh.Level)
                    break;
                // Reuse the existing heading view but restyle bold for new runs.
                heading.Runs = nh.Inlines
                    .Select(r => r with { Style = r.Style | RichTextStyle.Bold })
                    .ToList();
                return true;
            }
            case (TableSurface surface, MdTable ot, MdTable nt):
            {
                // Columns and alignments are fixed when the grid is built, and the update only
                // adds rows, so a changed header count, a shrinking row count or new alignments
                // force a rebuild.
                if (ot.HeaderCells.Count != nt.HeaderCells.Count ||
                    nt.Rows.Count < ot.Rows.Count ||
                    !nt.Alignments.SequenceEqual(ot.Alignments))
                    break;
                return TryUpdateTable(surface, nt);
            }
        }
        return false;
    }

    private bool TryUpdateTable(TableSurface surface, MdTable table)
    {
        // The grid is patched directly; existing cells are reused and only new positions get new
        // cells.
        Grid grid = surface.GridForUpdate;
        // Ensure rows exist
        while (grid.Rows.Count < table.Rows.Count + 1)
            grid.Rows.Add(GridLength.Auto);
        // Grid row 0 is the header, so body row r is written to grid row r + 1.
        int rowIndex = 0;
        for (int c = 0; c < table.HeaderCells.Count; c++)
            UpdateOrAddCell(grid, rowIndex, c, table.HeaderCells[c], bold: true, table.Alignments[c]);
        for (int r = 0; r < table.Rows.Count; r++)
        {
            rowIndex++;
            // Cells beyond the header's column count are dropped, as they are in BuildTable.
            for (int c = 0; c < table.Rows[r].Count && c < table.HeaderCells.Count; c++)
                UpdateOrAddCell(grid, rowIndex, c, table.Rows[r][c], bold: false, table.Alignments[c]);
        }
        // Once the shape checks in TryUpdateInPlace pass, the table update always succeeds.
        return true;
    }

    private void UpdateOrAddCell(Grid grid, int row, int col, IReadOnlyList<RichTextRun> runs,
        bool bold, MdAlign align)
    {
        // Looks the cell up by grid position, which is a linear scan of all grid children for each
        // cell.
        UiElement? existing = grid.Children.FirstOrDefault(x => x.GridRow == row && x.GridColumn == col);
        if (existing is RichTextBlock rtb)
        {
            // Header runs are made bold before comparing, because the stored runs already carry
            // the bold flag from when the cell was built.
            IReadOnlyList<RichTextRun> styled = bold
                ? runs.Select(r => r with { Style = r.Style | RichTextStyle.Bold }).ToList()
                : runs;
            // Only invalidate when the content actually changed.
            if (!CellRunsEqual(rtb.Runs, styled))
            {
                rtb.Runs = styled;
                SizeCell(rtb);
            }
        }
        else
        {
            // A new cell gets the same sizing and alignment as one built by BuildTable; an
            // existing cell keeps the alignment it was given when built.
            var text = Rich(runs, FontSize, bold);
            SizeCell(text);
            AlignCell(text, align);
            grid.Add(text, row, col, 1, 1);
        }
    }

    /// <summary>
    /// Element-wise comparison of the runs; the != on each pair uses the run type's own equality.
    /// </summary>
    private static bool CellRunsEqual(IReadOnlyList<RichTextRun> a, IReadOnlyList<RichTextRun> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Every block view, nested ones included, is created here, which is what keeps _headingViews
    /// and _codeViews complete.
    /// </summary>
    private UiElement BuildBlock(MdBlock block)
    {
        var view = BuildBlockCore(block);
        if (block is MdHeading)
            _headingViews.Add(view);
        else if (block is MdCodeBlock)
            _codeViews.Add(view);
        return view;
    }

    private UiElement BuildBlockCore(MdBlock block) => block switch
    {
        MdHeading heading => Rich(heading.Inlines, HeadingSize(heading.Level), bold: true),
        MdParagraph paragraph => Rich(paragraph.Inlines, FontSize),
        MdCodeBlock code => BuildCode(code),
        MdBlockquote quote => BuildQuote(quote),
        MdList list => BuildList(list),
        MdTable table => BuildTable(table),
        MdThematicBreak => new Separator { Bounds = SKRect.Create(0, 0, 0, 1f) },
        _ => new TextBlock { Text = block.Source, FontSize = FontSize }
    };

    /// <summary>
    /// Example: with FontSize 13, a level-2 heading is 13 × 1.45 = 18.85; levels 5 and 6 stay at
    /// body size.
    /// </summary>
    private float HeadingSize(int level) => FontSize * level switch
    {
        1 => 1.7f, 2 => 1.45f, 3 => 1.25f, 4 => 1.1f, _ => 1f,
    };

    /// <summary>
    /// Changing this rebuilds every block, since line spacing is baked into each text view when it
    /// is created.
    /// </summary>
    public float LineHeight
    {
        get => _lineHeight;
        set => SetDensity(ref _lineHeight, value);
    }

    public float ParagraphSpacing
    {
        get => _paragraphSpacing;
        set => SetDensity(ref _paragraphSpacing, value);
    }

    public float ListItemSpacing
    {
        get => _listItemSpacing;
        set => SetDensity(ref _listItemSpacing, value);
    }

    public float HeadingSpacingAbove
    {
        get => _headingAbove;
        set => SetDensity(ref _headingAbove, value);
    }

    public float HeadingSpacingBelow
    {
        get => _headingBelow;
        set => SetDensity(ref _headingBelow, value);
    }

    public float CodeBlockSpacing
    {
        get => _codeBlockSpacing;
        set => SetDensity(ref _codeBlockSpacing, value);
    }

    /// <summary>
    /// Vertical gap before a block. Density is content-driven: a heading takes its own spacing
    /// on either side, code blocks take theirs, and everything else uses the paragraph spacing.
    /// </summary>
    private float GapBefore(UiElement? previous, UiElement next)
    {
        // Both neighbours are looked up by reference in the two sets; previous is null for the
        // first block in the stack.
        bool nextIsHeading = _headingViews.Contains(next);
        bool prevIsHeading = previous is not null && _headingViews.Contains(previous);
        bool nextIsCode = _codeViews.Contains(next);
        bool prevIsCode = previous is not null && _codeViews.Contains(previous);
        // Order decides ties: heading after heading uses the above-heading gap, code after a
        // heading uses the below-heading gap, and code next to anything else uses the code
        // spacing.
        if (nextIsHeading) return _headingAbove;
        if (prevIsHeading) return _headingBelow;
        if (nextIsCode || prevIsCode) return _codeBlockSpacing;
        return _paragraphSpacing;
    }

    private void SetDensity(ref float field, float value)
    {
        // Changes under 0.01 are ignored, so setting a value that is nearly the same does not
        // trigger a rebuild.
        if (Math.Abs(field - value) < 0.01f) return;
        field = value;
        // Both spacing settings on the stack are assigned again before the rebuild.
        _stack.Spacing = _paragraphSpacing;
        _stack.SpacingBefore = GapBefore;
        // All cached views are dropped, so the Rebuild below finds no common prefix and builds
        // every block with the new densities, list item spacing included.
        _blockSources.Clear();
        _blockViews.Clear();
        _blocks.Clear();
        _headingViews.Clear();
        _codeViews.Clear();
        _stack.Children.Clear();
        Rebuild();
        // Layout runs at once so the new geometry is in place without waiting for an outside
        // layout pass.
        Layout();
    }

    private RichTextBlock Rich(IReadOnlyList<RichTextRun> inlines, float size, bool bold = false)
    {
        // Bold is OR'ed into each run's style, so runs that are already italic or code keep those
        // flags.
        var block = new RichTextBlock
        {
            Runs = bold
                ? inlines.Select(r => r with { Style = r.Style | RichTextStyle.Bold }).ToList()
                : (IReadOnlyList<RichTextRun>)inlines,
            FontSize = size,
            Selectable = Selectable,
            LineSpacing = _lineHeight,
        };
        // Every text view, nested or not, sends its link clicks through OnLink to LinkActivated.
        block.LinkClicked += OnLink;
        return block;
    }

    // Code block: surface with a language header, wrap and copy buttons, and token colours.
    private UiElement BuildCode(MdCodeBlock code)
    {
        // The block starts in whatever wrap mode was last chosen on any code block in this view.
        var surface = new CodeSurface(code.Language, code.Literal, CodeWrapDefault);
        // A toggle on one block becomes the default for blocks built later; blocks already shown
        // keep their own mode.
        surface.WrapToggled += wrap =>
        {
            CodeWrapDefault = wrap;
            CodeWrapChanged?.Invoke(wrap);
        };
        return surface;
    }

    /// <summary>
    /// Draws a fixed-height header strip with the language label and Wrap and Copy buttons, with
    /// the tokenized code view below it.
    /// </summary>
    internal sealed class CodeSurface : Panel
    {
        private const float HeaderHeight = 28f;

        private readonly CodeView _body;
        private readonly Button _wrap;
        private readonly Button _copy;
        private readonly string _literal, _label;
        /// <summary>
        /// Counts down in Update; while it is positive, the copy button shows "Copied".
        /// </summary>
        private float _copiedSecondsLeft;

        public CodeSurface(string language, string literal, bool wrapDefault)
        {
            _literal = literal;
            _label = CodeLexers.DisplayName(language);
            // Tokenizing happens once, here; the literal is not tokenized again later.
            _body = new CodeView { Lines = CodeLexers.Tokenize(language, literal), Wrap = wrapDefault };
            _wrap = new Button { Text = "Wrap", Glyph = IconGlyph.WrapLayout, Variant = ButtonVariant.Subtle, FontSize = 10.5f };
            // The view lays itself out again at once, because wrapping changes the body's height.
            _wrap.Clicked += () =>
            {
                _body.Wrap = !_body.Wrap;
                WrapToggled?.Invoke(_body.Wrap);
                Layout();
            };
            _copy = new Button { Text = "Copy", Glyph = IconGlyph.Copy, Variant = ButtonVariant.Subtle, FontSize = 10.5f };
            _copy.Clicked += () =>
            {
                // Nothing is copied when the surface is not attached to a scene or has no
                // clipboard, but the label still switches to "Copied".
                Scene?.Clipboard?.SetText(_literal);
                _copy.Text = "Copied";
                // Example: after 1.2 seconds of accumulated Update deltas, the label switches back
                // to "Copy".
                _copiedSecondsLeft = 1.2f;
            };
            CornerRadius = 6f;
            Children.Add(_body);
            Children.Add(_wrap);
            Children.Add(_copy);
        }

        public event Action<bool>? WrapToggled;
        public CodeView BodyForTest => _body;
        public string CopyLabelForTest => _copy.Text;
        public SKRect WrapBoundsForTest => _wrap.Bounds;
        public SKRect CopyBoundsForTest => _copy.Bounds;
        public string HeaderLabelForTest => _label;
        /// <summary>
        /// The code body sits on the disabled-control colour, while OnDraw paints the header band
        /// in the surface colour.
        /// </summary>
        protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.ControlDisabled;
        public override void Update(float deltaSeconds)
        {
            // The label is reset only once, on the frame where the countdown crosses zero.
            if (_copiedSecondsLeft > 0f)
            {
                _copiedSecondsLeft -= deltaSeconds;
                if (_copiedSecondsLeft <= 0f)
                    _copy.Text = "Copy";
            }
            base.Update(deltaSeconds);
        }
        public override void Draw(SKCanvas canvas)
        {
            // The frame and header are painted unclipped first, then the children are drawn inside
            // the rounded clip so the body respects the corners.
            OnDraw(canvas);
            canvas.Save();
            canvas.ClipRoundRect(new SKRoundRect(Bounds, CornerRadius, CornerRadius), antialias: true);
            foreach (var child in Children) child.Draw(canvas);
            canvas.Restore();
        }
        public override void Layout()
        {
            // Buttons are placed right to left: Copy is 70 wide, 8 from the right edge, and Wrap
            // is 68 wide with a 6 gap to its left, both 20 tall and 4 below the top.
            float right = Bounds.Right - 8f;
            _copy.ArrangeExact(SKRect.Create(right - 70f, Bounds.Top + 4f, 70f, 20f));
            _wrap.ArrangeExact(SKRect.Create(right - 70f - 68f - 6f, Bounds.Top + 4f, 68f, 20f));
            // The body gets a nominal height of 10; its own arrange works out the real height,
            // which SelfSize reads below.
            _body.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + HeaderHeight, Math.Max(0, Bounds.Width), 10f));
            base.Layout();
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, HeaderHeight + _body.Bounds.Height));
        }
        protected override void OnDraw(SKCanvas canvas)
        {
            base.OnDraw(canvas);
            ThemeData theme = Theme.Current;
            using var fill = new SKPaint { IsAntialias = true };
            fill.Color = theme.Color.Surface;
            // The header band is clipped to the rounded outline, so only its top corners are
            // rounded.
            var header = SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, HeaderHeight);
            canvas.Save();
            canvas.ClipRoundRect(new SKRoundRect(Bounds, CornerRadius, CornerRadius), antialias: true);
            canvas.DrawRect(header, fill);
            fill.Color = theme.Color.Border;
            canvas.DrawRect(SKRect.Create(Bounds.Left, header.Bottom - 1f, Bounds.Width, 1f), fill);
            canvas.Restore();
            using var font = theme.Typography.Font(10.5f);
            fill.Color = theme.Color.TextMuted;
            // Skia's ascent is negative, so subtracting half of ascent plus descent puts the
            // text's visual centre on the header's midline.
            canvas.DrawText(_label, Bounds.Left + 12f, Bounds.Top + HeaderHeight / 2f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f, SKTextAlign.Left, font, fill);
            fill.Color = theme.Color.Border;
            fill.Style = SKPaintStyle.Stroke;
            fill.StrokeWidth = 1f;
            // The border stroke is drawn after the clip is restored, so it is not clipped by the
            // rounded outline.
            canvas.DrawRoundRect(new SKRoundRect(Bounds, CornerRadius, CornerRadius), fill);
        }
    }

    private UiElement BuildQuote(MdBlockquote quote)
    {
        // Nested blocks go through BuildBlock, so headings and code inside a quote are tracked in
        // the sets too.
        var inner = new StackPanel { Spacing = 8, AutoSize = true, StretchCross = true };
        foreach (var block in quote.Blocks)
            inner.Children.Add(BuildBlock(block));
        // The quote rule is painted in the gap left of the indented inner stack.
        return new QuoteBlock(inner);
    }

    /// <summary>
    /// Indents its content by 12 and paints a 3-wide accent bar down the left edge, as tall as the
    /// content.
    /// </summary>
    private sealed class QuoteBlock : Panel
    {
        private readonly StackPanel _inner;
        public QuoteBlock(StackPanel inner)
        {
            _inner = inner;
            Children.Add(inner);
        }
        protected override SKColor ResolveBackground(ThemeData theme) => SKColors.Transparent;
        public override void Layout()
        {
            // The height of 10 is only nominal; the inner stack sizes itself, and its height
            // becomes the quote's height.
            _inner.Arrange(SKRect.Create(Bounds.Left + 12f, Bounds.Top,
                Math.Max(0, Bounds.Width - 12f), 10));
            base.Layout();
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _inner.Bounds.Height));
        }
        protected override void OnDraw(SKCanvas canvas)
        {
            base.OnDraw(canvas);
            using var bar = new SKPaint
            {
                Color = Theme.Current.Color.Accent.WithAlpha(170), IsAntialias = true,
            };
            canvas.DrawRoundRect(
                SKRect.Create(Bounds.Left, Bounds.Top, 3f, Bounds.Height), 1.5f, 1.5f, bar);
        }
    }

    // ---- List -----------------------------------------------------------------------------

    private UiElement BuildList(MdList list)
    {
        // Both the item stack and each item's content stack use the list item spacing as it was
        // when the list was built.
        var stack = new StackPanel { Spacing = _listItemSpacing, AutoSize = true, StretchCross = true };
        for (int i = 0; i < list.Items.Count; i++)
        {
            // Example: an ordered list starting at 3 shows "3.", "4.", and so on; the marker width
            // is 24 for ordered lists and 16 for bullets.
            var marker = new TextBlock
            {
                Text = list.Ordered ? $"{list.Start + i}." : "•",
                FontSize = FontSize,
                Bounds = SKRect.Create(0, 0, list.Ordered ? 24 : 16, 10),
            };
            var content = new StackPanel { Spacing = _listItemSpacing, AutoSize = true, StretchCross = true };
            foreach (var block in list.Items[i].Blocks)
                content.Children.Add(BuildBlock(block));
            // Nested blocks go through BuildBlock, so a list item can hold further lists, quotes
            // or code blocks.
            var row = new ListRow(marker, content);
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Puts the marker in a fixed column to the left of the item content.
    /// </summary>
    private sealed class ListRow : Panel
    {
        private readonly TextBlock _marker;
        private readonly StackPanel _content;
        public ListRow(TextBlock marker, StackPanel content)
        {
            _marker = marker;
            _content = content;
            Children.Add(marker);
            Children.Add(content);
        }
        protected override SKColor ResolveBackground(ThemeData theme) => SKColors.Transparent;
        public override void Layout()
        {
            // The marker width comes from the Bounds set in BuildList, not from measuring the
            // text.
            float markerWidth = _marker.Bounds.Width;
            _marker.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, markerWidth, 18f));
            _content.Arrange(SKRect.Create(Bounds.Left + markerWidth, Bounds.Top,
                Math.Max(0, Bounds.Width - markerWidth), 10f));
            base.Layout();
            // A row is at least 18 tall, the marker's height, even when its content is shorter.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(18f, _content.Bounds.Height)));
        }
    }

    // ---- Table ----------------------------------------------------------------------------

    private UiElement BuildTable(MdTable table)
    {
        // A Grid with auto-sized columns; a table wider than the view pans horizontally
        // inside its surface.
        var grid = new Grid { ColumnSpacing = 14f, RowSpacing = 6f };
        // One auto-width column per header cell; body rows never add columns.
        for (int c = 0; c < table.HeaderCells.Count; c++)
            grid.Columns.Add(GridLength.Auto);
        // Every row, header included, is auto-height.
        grid.Rows.Add(GridLength.Auto);  // header row
        for (int c = 0; c < table.HeaderCells.Count; c++)
        {
            var cell = Rich(table.HeaderCells[c], FontSize, bold: true);
            SizeCell(cell);
            AlignCell(cell, table.Alignments[c]);
            grid.Add(cell, 0, c, 1, 1);
        }
        for (int r = 0; r < table.Rows.Count; r++)
        {
            grid.Rows.Add(GridLength.Auto);
            // Short rows leave empty grid positions, and extra cells past the header count are
            // ignored.
            for (int c = 0; c < table.Rows[r].Count && c < table.HeaderCells.Count; c++)
            {
                var cell = Rich(table.Rows[r][c], FontSize);
                SizeCell(cell);
                AlignCell(cell, table.Alignments[c]);
                grid.Add(cell, r + 1, c, 1, 1);
            }
        }
        // The surface supplies horizontal panning and the header rule.
        return new TableSurface(grid);
    }

    /// <summary>
    /// Markdown alignments map to grid alignment; anything other than center or right, including
    /// none, aligns to the start.
    /// </summary>
    private static void AlignCell(RichTextBlock cell, MdAlign align) =>
        cell.HorizontalAlignment = align switch
        {
            MdAlign.Center => Alignment.Center,
            MdAlign.Right => Alignment.End,
            _ => Alignment.Start,
        };

    /// <summary>
    /// Estimates a single-line natural size for a cell so the grid's auto columns have a width to
    /// work with.
    /// </summary>
    private static void SizeCell(RichTextBlock cell)
    {
        TypographyTokens typography = Theme.Current.Typography;
        float width = 0f;
        // The font for each run is chosen by style, and the code style wins over bold when a run
        // has both.
        foreach (var run in cell.Runs)
        {
            using SKFont font = run.Style.HasFlag(RichTextStyle.Code) ? typography.MonoFont(cell.FontSize)
                : run.Style.HasFlag(RichTextStyle.Bold) ? typography.BoldFont(cell.FontSize)
                : typography.Font(cell.FontSize);
            width += font.MeasureText(run.Text);
        }
        // Example: runs measuring 40 and 25 at size 13 with line spacing 1.4 give a width of 67
        // and a height of 18.2; 2 is added to the width.
        cell.Bounds = SKRect.Create(0, 0, width + 2, cell.FontSize * cell.LineSpacing);
    }

    // ---- Link routing ---------------------------------------------------------------------

    private void OnLink(string url) => LinkActivated?.Invoke(url);

    /// <summary>
    /// Handles horizontal panning for content wider than its bounds: wheel and shift-wheel input,
    /// dragging the scrollbar, and drawing a bar along the bottom.
    /// </summary>
    private abstract class PanSurface : Panel
    {
        private const float BarHeight = 4f;
        private const float BarInset = 3f;
        private float _pan;
        private bool _dragging;
        private float _dragFrom, _panFrom;

        protected abstract float ContentWidth { get; }
        /// <summary>
        /// The stored offset is clamped every time it is read, so if the content shrinks or the
        /// view widens, the pan shown stays within range without _pan being rewritten.
        /// </summary>
        protected float Pan => Math.Clamp(_pan, 0f, Overflow);
        protected float Overflow => Math.Max(0f, ContentWidth - Bounds.Width);

        public float PanOffsetForTest => Pan;
        /// <summary>
        /// Overflow under half a pixel counts as no overflow, here and in the scroll, pointer and
        /// drawing code.
        /// </summary>
        public bool CanPanForTest => Overflow > .5f;
        /// <summary>
        /// Flattens one level, so a table reports the rightmost grid cell; a panel with no children
        /// stands for itself.
        /// </summary>
        public SKRect LastCellForTest => Children.SelectMany(c => c.Children.Count > 0 ? c.Children : [c])
            .OrderByDescending(c => c.Bounds.Right).Select(c => c.Bounds).FirstOrDefault();

        /// <summary>
        /// Moves the pan by dx pixels within [0, Overflow] and lays out again only when the offset
        /// really moved.
        /// </summary>
        public bool PanBy(float dx)
        {
            float previous = Pan;
            _pan = Math.Clamp(Pan + dx, 0f, Overflow);
            // Returning false at either end lets the scroll input pass on to an outer scroller
            // instead of being used up here.
            if (Math.Abs(_pan - previous) < .01f)
                return false;
            Layout();
            return true;
        }

        protected internal override bool OnScroll(float delta, float horizontalDelta,
            KeyModifiers modifiers)
        {
            if (Overflow <= .5f)
                return false;
            // A real horizontal delta wins; otherwise shift turns vertical scroll into panning.
            // Both are scaled by 40 and negated.
            float panDelta = Math.Abs(horizontalDelta) > .01f ? -horizontalDelta * 40f
                : (modifiers & KeyModifiers.Shift) != 0 ? -delta * 40f : 0f;
            return panDelta != 0f && PanBy(panDelta);
        }
        protected internal override void OnPointerDown(PointerEvent e)
        {
            base.OnPointerDown(e);
            // Dragging starts only in the bottom strip of BarInset + BarHeight + BarInset = 10
            // pixels, where the bar is drawn.
            if (Overflow <= .5f || e.Position.Y < Bounds.Bottom - BarInset - BarHeight - BarInset)
                return;
            _dragging = true;
            _dragFrom = e.Position.X;
            _panFrom = Pan;
        }
        protected internal override void OnPointerMove(PointerEvent e)
        {
            base.OnPointerMove(e);
            if (!_dragging || Bounds.Width <= 0f)
                return;
            // Pointer motion is scaled by ContentWidth / Bounds.Width. Example: 600 of content in
            // a 300-wide view pans 20 pixels for each 10 the pointer moves.
            float thumbInterval = ContentWidth / Bounds.Width;
            _pan = Math.Clamp(_panFrom + (e.Position.X - _dragFrom) * thumbInterval, 0f, Overflow);
            Layout();
        }
        protected internal override void OnPointerUp(PointerEvent e)
        {
            base.OnPointerUp(e);
            // Releasing anywhere ends the drag.
            _dragging = false;
        }
        public override void Draw(SKCanvas canvas)
        {
            // The children are clipped to the rounded bounds, so content shifted left by the pan
            // does not paint outside the surface.
            OnDraw(canvas);
            canvas.Save();
            canvas.ClipRoundRect(new SKRoundRect(Bounds, CornerRadius, CornerRadius), antialias: true);
            foreach (UiElement child in Children)
                child.Draw(canvas);
            canvas.Restore();
            if (Overflow <= .5f || Bounds.Width <= 0f)
                return;

            ThemeData theme = Theme.Current;
            // Example: width 300 gives a track of 294; with 600 of content the thumb is 294 × 0.5
            // = 147, never below 24.
            float track = Bounds.Width - BarInset * 2f, thumb = Math.Max(24f, track * (Bounds.Width / ContentWidth));
            // Continuing the example: travel is 147, and a pan of 150 out of an overflow of 300
            // puts the thumb 73.5 to the right of the track start.
            float travel = Math.Max(0f, track - thumb), left = Bounds.Left + BarInset + (Overflow > 0f ? travel * (Pan / Overflow) : 0f);
            float top = Bounds.Bottom - BarInset - BarHeight;
            using var trackPaint = new SKPaint { Color = theme.Color.Border.WithAlpha(102), IsAntialias = true };
            canvas.DrawRoundRect(new SKRoundRect(SKRect.Create(Bounds.Left + BarInset, top, track, BarHeight), BarHeight / 2f, BarHeight / 2f), trackPaint);
            using var thumbPaint = new SKPaint { Color = theme.Color.TextMuted.WithAlpha(170), IsAntialias = true };
            canvas.DrawRoundRect(new SKRoundRect(SKRect.Create(left, top, thumb, BarHeight), BarHeight / 2f, BarHeight / 2f), thumbPaint);
        }
    }

    /// <summary>
    /// Wraps a table grid, lets it pan sideways, and draws a rule under the header row.
    /// </summary>
    private sealed class TableSurface : PanSurface
    {
        private readonly Grid _grid;

        public TableSurface(Grid grid) { _grid = grid; Children.Add(grid); }
        internal Grid GridForUpdate => _grid;

        protected override SKColor ResolveBackground(ThemeData theme) => SKColors.Transparent;
        protected override float ContentWidth
        {
            get
            {
                // The content width is the sum of the resolved column sizes plus the column
                // spacing between them.
                float[] columns = _grid.ResolvedColumnSizes();
                return columns.Sum() + _grid.ColumnSpacing * Math.Max(0, columns.Length - 1);
            }
        }

        public override void Layout()
        {
            // The grid gets at least its natural width and is shifted left by the current pan, so
            // panning is just a change of origin.
            float width = Math.Max(Bounds.Width, ContentWidth);
            _grid.Arrange(SKRect.Create(Bounds.Left - Pan, Bounds.Top, width, Bounds.Height));
            base.Layout();
            float bottom = _grid.Children.Select(c => c.Bounds.Bottom).DefaultIfEmpty(Bounds.Top).Max();
            // Ten pixels, BarHeight plus two insets, are reserved below the grid only when a bar
            // will be drawn.
            float barRoom = Overflow > .5f ? 4f + 3f * 2f : 0f;
            // The height follows the lowest grid child plus 4 and any bar room, with 18 as the
            // minimum; with no cells the bottom is the surface's top.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(18f, bottom - Bounds.Top + 4f + barRoom)));
        }
        protected override void OnDraw(SKCanvas canvas)
        {
            base.OnDraw(canvas);
            // An empty grid gets no header rule.
            if (_grid.Children.Count == 0) return;
            // Only the header row has children at row 0 in this layout.
            float headerBottom = _grid.Children.Where(c => c.GridRow == 0).Select(c => c.Bounds.Bottom)
                                        .DefaultIfEmpty(Bounds.Top).Max() + 3f;
            using var paint = new SKPaint { Color = Theme.Current.Color.Border, StrokeWidth = 1f, IsAntialias = true };
            // The rule spans the surface's bounds, not the panned grid, so it stays put while the
            // table scrolls under it.
            canvas.DrawLine(Bounds.Left, headerBottom, Bounds.Right, headerBottom, paint);
        }
    }
}
