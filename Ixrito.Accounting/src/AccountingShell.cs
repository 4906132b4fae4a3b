using Ixrito.Markup;

namespace Ixrito.Accounting;

/// <summary>
/// The accounting surface's own frame: left rail, one page live at a time.
/// </summary>
public sealed class AccountingShell : ModuleShell
{
    /// <summary>
    /// Below this frame width the base forces the rail compact whatever the mode toggle says.
    /// </summary>
    public const float RailCompactBelow = 900f;
    public const float RailRowHeight = 36f;
    /// <summary>
    /// Example: a 500px-high frame leaves 428px for rows, 428 / 36 = 11 slots.
    /// </summary>
    public const float RailChrome = 72f;          // top padding + 2 rows + bottom padding
    public const string NewInvoiceAction = "newInvoice";

    protected override float? RailForcedCompactBelow => RailCompactBelow;

    private readonly Panel _content = new();
    private readonly Dictionary<string, UiElement> _offRail = [];

    // Hover-expand rail: a wide frame shows the labels without waiting for a
    // click. The last item sits at the bottom of the rail.
    private static NavigationView Rail() => new()
    {
        ShowModeToggle = true,
        DisplayMode = NavigationDisplayMode.LeftHover,
        BottomItemCount = 1,
        Items =
        {
            new NavigationItem { Glyph = IconGlyph.Add, Text = "New invoice" },
            new NavigationItem { Glyph = IconGlyph.Dashboard, Text = "Dashboard" },
            new NavigationItem { Glyph = IconGlyph.Accounts, Text = "Chart of accounts" },
            new NavigationItem { Glyph = IconGlyph.Orders, Text = "Invoices" },
            new NavigationItem { Glyph = IconGlyph.Console, Text = "Bills" },
            new NavigationItem { Glyph = IconGlyph.Incoming, Text = "Receive payments" },
            new NavigationItem { Glyph = IconGlyph.Outgoing, Text = "Send payments" },
            new NavigationItem { Glyph = IconGlyph.SwapHorizontal, Text = "Offsets" },
            new NavigationItem { Glyph = IconGlyph.Checklist, Text = "Reconcile" },
            new NavigationItem { Glyph = IconGlyph.Log, Text = "Journal" },
            new NavigationItem { Glyph = IconGlyph.Reports, Text = "Reports" },
            new NavigationItem { Glyph = IconGlyph.Series, Text = "Organizations" },
            new NavigationItem { Glyph = IconGlyph.Repositories, Text = "Contacts" },
            new NavigationItem { Glyph = IconGlyph.Certificates, Text = "Charge codes" },
            new NavigationItem { Glyph = IconGlyph.Licenses, Text = "Rates" },
            new NavigationItem { Glyph = IconGlyph.Gear, Text = "Settings" },
        }
    };

    /// <summary>
    /// A later page under the same name replaces the earlier one.
    /// </summary>
    public void AddOffRailPage(string name, UiElement page) => _offRail[name] = page;

    public bool ShowOffRailPage(string name)
    {
        // Unknown names show nothing and report false so the caller can fall back.
        if (!_offRail.TryGetValue(name, out var page)) return false;
        ShowPage(page);
        return true;
    }

    /// <summary>
    /// How many rail rows fit: never fewer than five, and the live remainder
    /// after <see cref="RailChrome"/> decides the rest.
    /// </summary>
    public int RailSlots => Math.Max(
        5,
        (int)Math.Floor(Math.Max(0, Bounds.Height - RailChrome) / RailRowHeight));

    /// <summary>
    /// The labels pushed off the rail, in rail order. Empty when nothing
    /// overflows.
    /// </summary>
    public IReadOnlyList<string> FoldedDestinations =>
        Nav.Items.Count > RailSlots
            ? [.. Nav.Items.Skip(RailSlots - 2).Take(Nav.Items.Count - 1 - (RailSlots - 2)).Select(i => i.Text)]
            : [];

    /// <summary>
    /// The description the rail and the header actions derive from, or
    /// <c>null</c> for the hardcoded standalone rail.
    /// </summary>
    public ShellDescription? Description { get; }

    /// <summary>
    /// Standalone form: the hardcoded rail with its New-invoice row.
    /// </summary>
    public AccountingShell() : this(description: null) { }

    /// <param name="description">
    /// The shell contract the rail derives from. <c>null</c> keeps the
    /// hardcoded standalone rail.
    /// </param>
    public AccountingShell(ShellDescription? description)
        : base(description is null ? Rail() : RailFromDocument(description, NavigationDisplayMode.LeftHover, true))
    {
        Description = description;
        // The New-invoice ActionRow is standalone-only.
        ActionRowIndex = description is null ? 0 : -1;
        LeadRowCount = description?.Lead.Count ?? 0;
        // Stays an empty array, never null, when there is no description.
        LeadActionNames = description?.Lead
            .Select(a => a.Name).ToArray() ?? [];
        // Both entry points funnel into one event so subscribers handle a single source.
        ActionRowInvoked += () => NewInvoiceInvoked?.Invoke();
        RailAction += name =>
        {
            if (name == NewInvoiceAction) NewInvoiceInvoked?.Invoke();
        };
        // One star row: the rail and content share it as columns 0 and 1.
        Rows.Add(GridLength.Star(1));
        Add(Nav, 0, 0);
        Add(_content, 0, 1);
    }

    /// <summary>
    /// Raised by the standalone ActionRow and by the <c>newInvoice</c> rail
    /// action.
    /// </summary>
    public event Action? NewInvoiceInvoked;

    protected override void MountPage(UiElement page) => _content.Children.Add(page);
    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    /// <summary>
    /// Pages arrange after base.Layout, so they fill the content panel's new bounds.
    /// </summary>
    public override void Layout()
    {
        base.Layout();
        // Fill each mounted page into the content panel the base pass has just placed.
        foreach (var page in _content.Children)
        {
            page.Arrange(_content.Bounds);
            page.Layout();
        }
    }
}
