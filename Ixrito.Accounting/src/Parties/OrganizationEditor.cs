/*
 * Creates or edits one organization together with its customer and vendor roles, laying out its
 * own fields by hand. Edit loads an Organization into Editing and into the controls. Status, role
 * and address actions replace Editing at once through OrganizationService helpers, while the text
 * boxes are read into Editing only when saving. IsDirty records any edit since the last Edit or
 * save, and Cancel asks for confirmation only while it is set. Save and cancel work goes out
 * through Working, and Saved or Cancelled is raised after switching back to the Ui dispatcher.
 */
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Parties;

public sealed class OrganizationEditor : Panel, ICollapseAware
{
    private readonly OrganizationService _service;
    private readonly IAccountingHostServices _host;
    /// <summary>
    /// Zero or less means unset, and the getter then falls back to Bounds.Width.
    /// </summary>
    private float _collapseWidth;

    /// <summary>
    /// Layout sizes, in the same units as Bounds.
    /// </summary>
    private const float Pad = 16f;
    private const float CrumbBar = 34f;
    private const float TabsHeight = 36f;
    private const float Footer = 56f;
    private const float FieldHeight = 28f;
    private const float LabelGap = 4f;
    private const float BetweenFields = 12f;
    private const float BetweenSections = 24f;

    public FrameDispatcher? Ui { get; set; }

    public float CollapseWidth
    {
        get => _collapseWidth > 0f ? _collapseWidth : Bounds.Width;
        set => _collapseWidth = value;
    }

    /// <summary>
    /// The content width is the panel width less both pads, capped at 720 and never negative: 500
    /// gives 468, 1000 gives 720, and 20 gives 0.
    /// </summary>
    public float ContentColumn => Math.Min(720f, Math.Max(0f, Bounds.Width - 2f * Pad));

    /// <summary>
    /// Uses the full Bounds width, not ContentColumn.
    /// </summary>
    public int SectionColumns => FormSectionGrid.ColumnsIn(Bounds.Width);

    public bool TwoColumns => SectionColumns >= 2;

    public bool IsCreate { get; private set; }

    public bool IsDirty { get; private set; }

    public event Action<Organization>? Saved;

    public event Action? Cancelled;

    public event Action<Task>? Working;

    /// <summary>
    /// With no Working subscriber, the task runs without anyone observing it.
    /// </summary>
    private void Run(Task work) => Working?.Invoke(work);

    public TabControl Tabs { get; } = new();

    public TextBox Name { get; } = new();

    public ComboBox Status { get; } = new();

    public TextBox TradingName { get; } = new() { Placeholder = "Trading name" };

    public TextBox TaxId { get; } = new() { Placeholder = "Tax ID" };

    public TextBox Phone { get; } = new() { Placeholder = "Phone" };

    public TextBox Email { get; } = new() { Placeholder = "Email" };

    public Button Save { get; } = new() { Text = "Save", Variant = ButtonVariant.Primary };

    public Button Cancel { get; } = new() { Text = "Cancel", Variant = ButtonVariant.Secondary };

    public Button EnableCustomer { get; } = new() { Text = "Enable Customer", Variant = ButtonVariant.Accent };

    public Button EnableVendor { get; } = new() { Text = "Enable Vendor", Variant = ButtonVariant.Accent };

    public Button CopyToCustomer { get; } = new() { Text = "Copy address from organization", Variant = ButtonVariant.Secondary };

    public SegmentedControl CustomerStatus { get; } = new();

    private readonly TextBlock _crumbs = new() { FontSize = 12f };

    private readonly TextBlock _roleNote = new() { FontSize = 11.5f };

    /// <summary>
    /// An empty active organization stands in until Edit is called.
    /// </summary>
    public Organization Editing { get; private set; } = new(string.Empty, string.Empty, PartyStatus.Active);

    public OrganizationEditor(OrganizationService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;

        Tabs.Tabs.AddRange(
        [
            new TabItem { Header = "Organization", Content = new Panel() },
            new TabItem { Header = "Customer", Content = new Panel() },
            new TabItem { Header = "Vendor", Content = new Panel() },
            new TabItem { Header = "Contacts", Content = new Panel() },
        ]);
        Status.Items.AddRange(["Active", "Inactive"]);
        CustomerStatus.Items.AddRange(["Active", "Inactive"]);

        // Text edits only mark the editor dirty; SaveAsync copies the text into Editing.
        Name.TextChanged += _ => IsDirty = true;
        TradingName.TextChanged += _ => IsDirty = true;
        TaxId.TextChanged += _ => IsDirty = true;
        Phone.TextChanged += _ => IsDirty = true;
        Email.TextChanged += _ => IsDirty = true;
        // Index 1 means Inactive. ApplyStatus returns a new Editing, so the role controls are
        // rebound to match it.
        Status.SelectionChanged += _ =>
        {
            IsDirty = true;
            Editing = OrganizationService.ApplyStatus(Editing, Status.SelectedIndex == 1 ? PartyStatus.Inactive : PartyStatus.Active);
            BindRoleControls();
        };
        // The customer role's own status: index 1 means Inactive, any other index Active.
        CustomerStatus.SelectionChanged += _ =>
        {
            IsDirty = true;
            var status = CustomerStatus.SelectedIndex == 1 ? PartyStatus.Inactive : PartyStatus.Active;
            // Only the customer role is given the new status. Other roles pass through unchanged,
            // and without a customer role the list stays the same.
            Editing = Editing with { Roles = [.. Editing.Roles.Select(r => r.Kind == PartyRoleKind.Customer ? r with { Status = status } : r)] };
        };
        EnableCustomer.Clicked += () => EnableRole(PartyRoleKind.Customer);
        EnableVendor.Clicked += () => EnableRole(PartyRoleKind.Vendor);
        // Unlike EnableRole, the copy does not rebind or re-lay out the role controls.
        CopyToCustomer.Clicked += () =>
        {
            Editing = OrganizationService.CopyAddressToRole(Editing, PartyRoleKind.Customer);
            IsDirty = true;
        };
        Save.Clicked += () => Run(SaveAsync());
        Cancel.Clicked += () => Run(CancelAsync());

        foreach (var member in new UiElement[]
        {
            _crumbs,
            Tabs,
            Name,
            Status,
            TradingName,
            TaxId,
            Phone,
            Email,
            EnableCustomer,
            EnableVendor,
            CopyToCustomer,
            CustomerStatus,
            _roleNote,
            Save,
            Cancel,
        })
        {
            Children.Add(member);
        }
    }

    /// <summary>
    /// Replaces the whole edit state. IsCreate changes only the breadcrumb text here.
    /// </summary>
    public void Edit(Organization organization, bool isCreate)
    {
        Editing = organization;
        IsCreate = isCreate;
        Name.Text = organization.Name;
        TradingName.Text = organization.TradingName;
        TaxId.Text = organization.TaxId;
        Phone.Text = organization.Phone;
        Email.Text = organization.Email;
        Status.SelectedIndex = organization.Status == PartyStatus.Inactive ? 1 : 0;
        _crumbs.Text = isCreate ? "Organizations · New" : "Organizations · " + organization.Name;
        BindRoleControls();
        // The assignments above raise TextChanged and SelectionChanged, which mark the editor
        // dirty, so it is cleared only once the loaded organization is bound.
        IsDirty = false;
        Layout();
    }

    /// <summary>
    /// Rebinds the role controls and lays out again, because the role note's text, and with it the
    /// space it takes, may change.
    /// </summary>
    private void EnableRole(PartyRoleKind kind)
    {
        Editing = OrganizationService.EnableRole(Editing, kind);
        IsDirty = true;
        BindRoleControls();
        Layout();
    }

    /// <summary>
    /// Each Enable button stays usable only while its role is missing. The customer status control
    /// needs both a customer role and an active organization. Without a customer role, its selected
    /// index is left unchanged.
    /// </summary>
    private void BindRoleControls()
    {
        var customer = Editing.Roles.FirstOrDefault(static r => r.Kind == PartyRoleKind.Customer);
        var vendor = Editing.Roles.FirstOrDefault(static r => r.Kind == PartyRoleKind.Vendor);
        EnableCustomer.IsEnabled = customer is null;
        EnableVendor.IsEnabled = vendor is null;
        var inactive = Editing.Status == PartyStatus.Inactive;
        CustomerStatus.IsEnabled = customer is not null && !inactive;
        if (customer is not null)
        {
            CustomerStatus.SelectedIndex = customer.Status == PartyStatus.Inactive ? 1 : 0;
        }

        // Three cases: an inactive organization gets the inactive note; an active one with no
        // roles gets the permanence note; otherwise the note is empty, and Layout then gives it no
        // space.
        _roleNote.Text = inactive
            ? "An inactive organization holds no active roles."
            : (customer is null && vendor is null)
                ? "Enabling a role is permanent. Inactive is the way back, and it keeps the history."
                : "";
    }

    private async Task SaveAsync()
    {
        // The current text is merged into a copy of Editing for the save; Editing itself is not
        // replaced by the saved result. If SaveAsync throws, IsDirty stays set and Saved is not
        // raised.
        var saved = await _service.SaveAsync(Editing with
        {
            Name = Name.Text,
            TradingName = TradingName.Text,
            TaxId = TaxId.Text,
            Phone = Phone.Text,
            Email = Email.Text,
        }).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        IsDirty = false;
        Saved?.Invoke(saved);
    }

    private async Task CancelAsync()
    {
        // A clean editor cancels straight away without asking.
        if (IsDirty && !await _host.ConfirmAsync("Discard these changes?", "Nothing has been saved yet.", "Discard").ConfigureAwait(false))
        {
            return;
        }
        await FrameSwitch.SwitchTo(Ui);
        Cancelled?.Invoke();
    }

    public override void Layout()
    {
        var width = Bounds.Width;
        // Without a usable size, every child gets an empty rectangle, so nothing is drawn at a
        // stale position.
        if (width <= 0f || Bounds.Height <= 0f)
        {
            foreach (var child in Children)
            {
                child.Arrange(SKRect.Empty);
            }
            base.Layout();
            return;
        }

        var column = ContentColumn;
        var left = Bounds.Left + Pad;
        var top = Bounds.Top;
        _crumbs.Arrange(SKRect.Create(left, top + 8f, column, 18f));
        top += CrumbBar;
        Tabs.Arrange(SKRect.Create(Bounds.Left, top, width, TabsHeight));
        top += TabsHeight + BetweenSections;

        // With two columns each field takes one pair slot; with one column each field takes the
        // full content width and its partner stacks below it.
        var half = TwoColumns ? FormSectionGrid.PairSlotSpanningTwo : column;
        Name.Arrange(SKRect.Create(left, top, half, FieldHeight));
        Status.Arrange(TwoColumns
            ? SKRect.Create(left + half + BetweenFields, top, half, FieldHeight)
            : SKRect.Create(left, top + FieldHeight + BetweenFields, half, FieldHeight));
        // With FieldHeight 28 and BetweenFields 12, a paired row advances 40 in two columns and 80
        // when stacked.
        top += TwoColumns ? FieldHeight + BetweenFields : 2f * FieldHeight + 2f * BetweenFields;

        TradingName.Arrange(SKRect.Create(left, top, half, FieldHeight));
        TaxId.Arrange(TwoColumns
            ? SKRect.Create(left + half + BetweenFields, top, half, FieldHeight)
            : SKRect.Create(left, top + FieldHeight + BetweenFields, half, FieldHeight));
        top += TwoColumns ? FieldHeight + BetweenFields : 2f * FieldHeight + 2f * BetweenFields;

        Phone.Arrange(SKRect.Create(left, top, half, FieldHeight));
        Email.Arrange(TwoColumns
            ? SKRect.Create(left + half + BetweenFields, top, half, FieldHeight)
            : SKRect.Create(left, top + FieldHeight + BetweenFields, half, FieldHeight));
        // The last row adds one more gap before the role area: 52 in two columns, 92 stacked.
        top += TwoColumns ? FieldHeight + 2f * BetweenFields : 2f * FieldHeight + 3f * BetweenFields;

        // The note is drawn only Pad (16) high but takes FieldHeight (28) of vertical space; an
        // empty note takes none.
        _roleNote.Arrange(_roleNote.Text.Length > 0 ? SKRect.Create(left, top, column, Pad) : SKRect.Empty);
        top += _roleNote.Text.Length > 0 ? FieldHeight : 0f;
        // Fixed-width role buttons: 180 wide with an 8 gap, so the vendor button starts 188 from
        // the left edge.
        EnableCustomer.Arrange(SKRect.Create(left, top, 180f, FieldHeight));
        EnableVendor.Arrange(SKRect.Create(left + 188f, top, 180f, FieldHeight));
        top += FieldHeight + BetweenFields;
        CustomerStatus.Arrange(SKRect.Create(left, top, 200f, FieldHeight));
        CopyToCustomer.Arrange(SKRect.Create(left + 208f, top, 260f, FieldHeight));

        // Save (96 wide) sits at the right pad, and Cancel (88 wide) sits 8 to its left, both 14
        // below the top of the 56-high footer. With Bounds.Right at 1000, Save starts at 888 and
        // Cancel at 792.
        var bottom = Bounds.Bottom - Footer;
        Save.Arrange(SKRect.Create(Bounds.Right - Pad - 96f, bottom + 14f, 96f, FieldHeight));
        Cancel.Arrange(SKRect.Create(Bounds.Right - Pad - 96f - 8f - 88f, bottom + 14f, 88f, FieldHeight));
        base.Layout();
    }
}
