using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Settlement;

/// <summary>
/// One open line on one side of the offset, with the amount the user is
/// taking off it. <see cref="Tick"/> shows how much of it is taken.
/// </summary>
public sealed class OffsetLine(string documentId, DocumentLine line, decimal owed)
{
    public string DocumentId { get; } = documentId;
    public DocumentLine Line { get; } = line;
    public decimal Owed { get; } = owed;
    public decimal Taken { get; set; }
    public decimal Balance => Owed - Taken;
    /// <summary>
    /// Zero or less reads untouched; Taken at or above Owed reads whole, everything between is part
    /// taken.
    /// </summary>
    public TickState Tick => Taken <= 0 ? TickState.Untouched : Taken >= Owed ? TickState.Whole : TickState.PartTaken;
}

/// <summary>
/// The window an offset composes in. Two lists off one pool: the receivable
/// lines the funds come from, the cost lines they spend on.
/// </summary>
public sealed class OffsetComposer : Panel, ICollapseAware
{
    private const float Pad = 16;
    private const float RowHeight = 30;
    private const float Gap = 12;
    private const float ControlHeight = 28;
    private const float HeaderHeight = 44;
    private const float StripFigures = 44, StripWithPosting = 74;

    private readonly IAccountingHostServices _host;
    private readonly List<Button> _receivableRows = [];
    private readonly List<Button> _payableRows = [];
    private readonly TextBlock _receivableHead = new() { FontSize = 11, Bold = true, Text = "RECEIVABLE — FUNDS THE OFFSET" };
    private readonly TextBlock _payableHead = new() { FontSize = 11, Bold = true, Text = "COST — SPENDS THE POOL" };
    private readonly TextBlock _strip = new() { FontSize = 12.5f };
    private readonly TextBlock _posting = new() { FontSize = 11.5f };
    private float _collapseWidth;

    public ComboBox Organization { get; } = new();
    public List<OffsetLine> Receivable { get; } = [];
    public List<OffsetLine> Payable { get; } = [];
    public Button FundEveryLine { get; } = new() { Text = "Fund every line", Variant = ButtonVariant.Secondary };
    public Button ApplyWaterfall { get; } = new() { Text = "Apply down the lines", Variant = ButtonVariant.Secondary };
    public Button Post { get; } = new() { Text = "Post offset" };
    public Button Cancel { get; } = new() { Text = "Cancel", Variant = ButtonVariant.Secondary };
    public event Action<Offset>? PostRequested;
    public event Action? Cancelled;

    /// <summary>
    /// The measured width, or the panel's own width when none was set.
    /// The two columns sit side by side once it holds three form columns.
    /// </summary>
    public float CollapseWidth
    {
        get => _collapseWidth > 0 ? _collapseWidth : Bounds.Width;
        set => _collapseWidth = value;
    }
    /// <summary>
    /// Below three form columns the two lists stack instead.
    /// </summary>
    public bool SideBySide => FormSectionGrid.ColumnsIn(CollapseWidth) >= 3;

    /// <summary>Taken off what was owed to us.</summary>
    public decimal Available => Receivable.Sum(l => l.Taken);

    /// <summary>Put against what we owe.</summary>
    public decimal Applied => Payable.Sum(l => l.Taken);

    /// <summary>What is left of the pool unapplied.</summary>
    public decimal Unapplied => Available - Applied;

    /// <summary>
    /// What is left of the pool for the payable lines, never below zero.
    /// </summary>
    public decimal PoolRemaining => Math.Max(0, Available - Applied);

    /// <summary>
    /// Why the offset cannot post, or null when it can.
    /// </summary>
    public string? Refusal => OffsetPool.Refuse(Build("preview"));

    public OffsetComposer(IAccountingHostServices host)
    {
        _host = host;
        FundEveryLine.Clicked += FundAll;
        ApplyWaterfall.Clicked += ApplyAll;
        Cancel.Clicked += () => Cancelled?.Invoke();
        Post.Clicked += PostClicked;
        foreach (UiElement child in new UiElement[]
        {
            Organization, _receivableHead, _payableHead, _strip,
            _posting, FundEveryLine, ApplyWaterfall, Post, Cancel,
        })
            Children.Add(child);
    }

    /// <summary>
    /// Loads the open lines of the given invoices and bills, replacing
    /// whatever was here.
    /// </summary>
    public void Show(IReadOnlyList<SettleableDocument> invoices, IReadOnlyList<SettleableDocument> bills)
    {
        // Replaces wholesale: prior Taken figures are lost.
        Receivable.Clear();
        Payable.Clear();
        foreach (var invoice in invoices)
            foreach (var (line, amount) in invoice.OpenLines)
                Receivable.Add(new OffsetLine(invoice.Id, line, amount));
        foreach (var bill in bills)
            foreach (var (line, amount) in bill.OpenLines)
                Payable.Add(new OffsetLine(bill.Id, line, amount));
        Rebuild();
    }

    /// <summary>Funds a line, clamped to what it owes.</summary>
    public void Fund(OffsetLine line, decimal amount)
    {
        // Negative amounts become 0 and overpayments cap at the line's owed figure.
        line.Taken = Math.Clamp(amount, 0, line.Owed);
        Rebuild();
    }

    /// <summary>
    /// Applies against a line — the pool check keeps a figure off a line
    /// that has nothing behind it.
    /// </summary>
    public void Apply(OffsetLine line, decimal amount)
    {
        // Excludes this line's own current take so re-applying it does not count against itself.
        var otherUses = Applied - line.Taken;
        // Example: Available 500, other lines 350, Owed 200, asked 200: capped to the 150 the pool
        // still holds.
        line.Taken = OffsetPool.Take(Math.Min(amount, line.Owed), Math.Max(0, Available - otherUses));
        Rebuild();
    }

    private void FundAll()
    {
        foreach (var line in Receivable) line.Taken = line.Owed;
        Rebuild();
    }

    private void ApplyAll()
    {
        // Cleared first so the waterfall sees the whole pool, not what earlier applies used.
        foreach (var line in Payable) line.Taken = 0;
        // Each waterfall entry goes to one line, so lines sharing an id each get their own share.
        var pending = Payable.ToList();
        foreach (var (id, amount) in OffsetPool.Waterfall(Payable.Select(l => (l.Line.Id, l.Owed)), Available))
        {
            var line = pending.FirstOrDefault(l => l.Line.Id == id);
            if (line is null) continue;
            line.Taken = amount;
            pending.Remove(line);
        }
        Rebuild();
    }

    private void PostClicked()
    {
        // A short random id; the allocation ids below are built from it.
        var offset = Build(Guid.NewGuid().ToString("n")[..8]);
        // Rechecks at click time since the button state can lag; a refusal notifies and posts
        // nothing.
        if (OffsetPool.Refuse(offset) is { } why) { _host.Notify(why, AccountingNoticeSeverity.Error); return; }
        PostRequested?.Invoke(offset);
    }

    private Offset Build(string id) => new(
        id,
        Organization.SelectedItem ?? "",
        DateOnly.FromDateTime(DateTime.UtcNow), [..Receivable.Where(l => l.Taken > 0).Select(l => Allocate(id, l))],
        [..Payable.Where(l => l.Taken > 0).Select(l => Allocate(id, l))]);

    private static Allocation Allocate(string offsetId, OffsetLine line) => new(
        $"{offsetId}-{line.DocumentId}-{line.Line.Id}", offsetId, SettlementKind.Offset,
        line.DocumentId, line.Line.Id, line.Taken, DateOnly.FromDateTime(DateTime.UtcNow));

    private void Rebuild()
    {
        // Rows are recreated on every change, so removing the old buttons first keeps Children
        // from growing.
        foreach (var row in _receivableRows.Concat(_payableRows)) Children.Remove(row);
        _receivableRows.Clear();
        _payableRows.Clear();
        foreach (var line in Receivable) _receivableRows.Add(Row(line, cost: false));
        foreach (var line in Payable) _payableRows.Add(Row(line, cost: true));
        _strip.Text = $"Available {Available:N2}   ·   Applied {Applied:N2}   ·   Unapplied {Unapplied:N2}";
        _posting.Text = Applied > 0
            ? $"Posts {Applied:N2} through 1-1250 Contra settlement control — " +
                "payable debits the control, the control credits receivable. Nothing moves through the bank."
            : "";
        // Disables Post and shows the same reason as its tooltip.
        Post.IsEnabled = Refusal is null;
        Post.Tooltip = Refusal;
        Layout();
    }

    private Button Row(OffsetLine line, bool cost)
    {
        var tick = line.Tick switch { TickState.Whole => "[x]", TickState.PartTaken => "[-]", _ => "[ ]" };
        var title = cost
            ? $"{tick}  {line.Line.Description}   cost {line.Owed:N2}   applied {line.Taken:N2}   balance {line.Balance:N2}"
            : $"{tick}  {line.Line.Description}   owed {line.Owed:N2}   funds {line.Taken:N2}";
        var row = new Button { Text = title, Variant = ButtonVariant.Secondary, ContentAlignment = Alignment.Start };
        row.Clicked += () =>
        {
            // Clicking toggles: any taken amount clears to zero, otherwise the full owed amount is
            // requested (payables still capped by the pool).
            if (cost) Apply(line, line.Taken > 0 ? 0 : line.Owed);
            else Fund(line, line.Taken > 0 ? 0 : line.Owed);
        };
        Children.Add(row);
        return row;
    }

    public override void Layout()
    {
        var width = Bounds.Width;
        if (width <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        var left = Bounds.Left + Pad;
        var inner = Math.Max(0, width - Pad * 2);
        var top = Bounds.Top + Pad;
        Organization.Arrange(SKRect.Create(left, top, Math.Min(280, inner), ControlHeight));
        top += HeaderHeight;

        // The posting sentence needs 30 more pixels of strip only when something is applied.
        var strip = _posting.Text.Length > 0 ? StripWithPosting : StripFigures;
        var bottom = Bounds.Bottom - strip - Pad;
        if (SideBySide)
        {
            var column = (inner - Gap) / 2;
            ArrangeSide(_receivableHead, _receivableRows, FundEveryLine, left, top, column, bottom);
            ArrangeSide(_payableHead, _payableRows, ApplyWaterfall, left + column + Gap, top, column, bottom);
        }
        else
        {
            // Stacked: the two sides split the space above the strip evenly around one gap.
            var height = (bottom - top - Gap) / 2;
            ArrangeSide(_receivableHead, _receivableRows, FundEveryLine, left, top, inner, top + height);
            ArrangeSide(_payableHead, _payableRows, ApplyWaterfall, left, top + height + Gap, inner, bottom);
        }

        var y = Bounds.Bottom - strip;
        // 260px reserved at the right for Post (120), the gap and Cancel (88) plus slack.
        var stripWidth = Math.Max(0, inner - 260);
        _strip.Arrange(SKRect.Create(left, y + 4, stripWidth, 18));
        _posting.Arrange(_posting.Text.Length > 0 ? SKRect.Create(left, y + 26, stripWidth, 40) : SKRect.Empty);
        Post.Arrange(SKRect.Create(Bounds.Right - Pad - 120, y + 6, 120, ControlHeight));
        Cancel.Arrange(SKRect.Create(Bounds.Right - Pad - 120 - Gap - 88, y + 6, 88, ControlHeight));
        base.Layout();
    }

    /// <summary>
    /// A side's header row and its command, then its lines, stopping at
    /// <paramref name="bottom"/>: a line that does not fit is arranged empty
    /// rather than drawn on top of the strip.
    /// </summary>
    private static void ArrangeSide(TextBlock head, List<Button> rows, Button action,
        float x, float y, float w, float bottom)
    {
        head.Arrange(SKRect.Create(x, y, w, 14));
        // The command sits right-aligned on the header row, raised 4px to centre its 24px height
        // on the 14px head.
        action.Arrange(SKRect.Create(x + w - 180, y - 4, 180, 24));
        y += 22;
        foreach (var row in rows)
        {
            // Rows that would cross into the strip are emptied, not clipped, so the list just
            // stops.
            row.Arrange(y + RowHeight <= bottom ? SKRect.Create(x, y, w, ControlHeight) : SKRect.Empty);
            y += RowHeight;
        }
    }
}
