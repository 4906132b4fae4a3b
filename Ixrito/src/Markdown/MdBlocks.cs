namespace Ixrito.Markdown;

/// <summary>A parsed markdown document: its top-level blocks in order.</summary>
public sealed class MdDocument
{
    public MdDocument(IReadOnlyList<MdBlock> blocks) => Blocks = blocks;

    public IReadOnlyList<MdBlock> Blocks { get; }
}

/// <summary>
/// One block of a document. <see cref="Source"/> is the markdown it was parsed from, so two
/// parses of a growing text can tell which blocks are unchanged.
/// </summary>
public abstract class MdBlock
{
    protected MdBlock(string source) => Source = source;

    public string Source { get; }
}

/// <summary>An ATX (<c># Title</c>) or setext heading, level 1–6.</summary>
public sealed class MdHeading : MdBlock
{
    public MdHeading(string source, int level, IReadOnlyList<RichTextRun> inlines) : base(source)
    {
        Level = level;
        Inlines = inlines;
    }

    public int Level { get; }

    public IReadOnlyList<RichTextRun> Inlines { get; }
}

/// <summary>A run of text lines.</summary>
public sealed class MdParagraph : MdBlock
{
    public MdParagraph(string source, IReadOnlyList<RichTextRun> inlines) : base(source) => Inlines = inlines;

    public IReadOnlyList<RichTextRun> Inlines { get; }
}

/// <summary>A fenced or indented code block. <see cref="Language"/> is the fence's first word, "" when none.</summary>
public sealed class MdCodeBlock : MdBlock
{
    public MdCodeBlock(string source, string language, string literal) : base(source)
    {
        Language = language;
        Literal = literal;
    }

    public string Language { get; }

    /// <summary>The code as written, without the fences and without a trailing newline.</summary>
    public string Literal { get; }
}

/// <summary>A <c>&gt;</c> quote holding blocks of its own.</summary>
public sealed class MdBlockquote : MdBlock
{
    public MdBlockquote(string source, IReadOnlyList<MdBlock> blocks) : base(source) => Blocks = blocks;

    public IReadOnlyList<MdBlock> Blocks { get; }
}

/// <summary>A bullet or ordered list. <see cref="Start"/> is the first item's number (1 for bullets).</summary>
public sealed class MdList : MdBlock
{
    public MdList(string source, bool ordered, int start, IReadOnlyList<MdListItem> items) : base(source)
    {
        Ordered = ordered;
        Start = start;
        Items = items;
    }

    public bool Ordered { get; }

    public int Start { get; }

    public IReadOnlyList<MdListItem> Items { get; }
}

/// <summary>One list item: the blocks under its marker.</summary>
public sealed class MdListItem
{
    public MdListItem(IReadOnlyList<MdBlock> blocks) => Blocks = blocks;

    public IReadOnlyList<MdBlock> Blocks { get; }
}

/// <summary>
/// A pipe table. Every row has exactly as many cells as the header (short rows are padded with
/// empty cells, extra cells dropped); <see cref="Alignments"/> has one entry per column.
/// </summary>
public sealed class MdTable : MdBlock
{
    public MdTable(string source, IReadOnlyList<IReadOnlyList<RichTextRun>> headerCells,
        IReadOnlyList<MdAlign> alignments, IReadOnlyList<IReadOnlyList<IReadOnlyList<RichTextRun>>> rows) : base(source)
    {
        HeaderCells = headerCells;
        Alignments = alignments;
        Rows = rows;
    }

    public IReadOnlyList<IReadOnlyList<RichTextRun>> HeaderCells { get; }

    public IReadOnlyList<MdAlign> Alignments { get; }

    public IReadOnlyList<IReadOnlyList<IReadOnlyList<RichTextRun>>> Rows { get; }
}

/// <summary>A horizontal rule (<c>---</c>, <c>***</c>, <c>___</c>).</summary>
public sealed class MdThematicBreak : MdBlock
{
    public MdThematicBreak(string source) : base(source) { }
}
