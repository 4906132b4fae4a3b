/*
 * Renders a security settings page: a header with a summary line above a settings frame that holds
 * a filterable category list and one editor for the selected category. Typing in the search box
 * narrows the list through ShowCategories, which selects the first match when the current category
 * is filtered out. Selecting a category rebuilds its editor from the last overview passed to Show,
 * or shows Notice instead while nothing has been read or that part of the overview went
 * unanswered. Switching enforcement on raises EnforcementRequested at once. Switching it off opens
 * a confirmation dialog, and only Confirm(true) raises the request; cancelling or dismissing the
 * dialog redraws the toggle from the overview.
 */
namespace Ixrito.Administration.Security;

using System;
using System.Collections.Generic;
using System.Linq;

using Ixrito.Administration.Application;
using Ixrito.Markup;

using SkiaSharp;

/// <summary>
/// Security in three boxes, and nothing else.
///
/// <para>
/// A categories column that filters as you type, and one editor in front of it. There is no Save:
/// turning enforcement off is confirmed before it is requested rather than applied afterwards.
/// </para>
/// </summary>
public sealed class SecurityPage : Grid, ICollapseAware
{
    /// <summary>Category names, as Microsoft writes them.</summary>
    public const string Enforcement = "Enforcement";

    /// <summary>
    /// For this category the editor shows the consent status, permissions and consent URL, and
    /// Select reads the Consent answer instead of Config.
    /// </summary>
    public const string GraphConsent = "Graph consent";

    /// <summary>
    /// This is drawn by the default branch of Select's switch, so any category name other than
    /// Enforcement or GraphConsent gets this editor.
    /// </summary>
    public const string Administrators = "Administrators";

    /// <summary>What Administration asks Graph for, and why — titled as Microsoft names the permission.</summary>
    public static IReadOnlyList<(string Permission, string Used)> GraphPermissions { get; } =
    [
        ("GroupMember.Read.All", "groups-claim overage fallback only"),
        ("Organization.Read.All", "the organisation's display name in the title bar"),
    ];

    /// <summary>
    /// This fixes the order of the category list. ShowCategories filters it but never reorders it,
    /// so with an empty query the first category shown is Enforcement.
    /// </summary>
    private static readonly string[] AllCategories = [Enforcement, GraphConsent, Administrators];

    /// <summary>
    /// The frame hosts the list and the search box, plus the editor panel that each Select
    /// replaces.
    /// </summary>
    private readonly SettingsFrame _frame;

    /// <summary>
    /// ItemInvoked reports an index into _shown, not into AllCategories.
    /// </summary>
    private readonly ListView _categories = new() { AutoSize = true, ActivateOnClick = true };

    private readonly TextBox _search = new() { FontSize = 12.5f, Placeholder = "Search categories" };

    /// <summary>
    /// The last overview passed to Show. It is null until then, which makes every editor show the
    /// "Not read yet" notice.
    /// </summary>
    private SecurityOverview? _overview;

    /// <summary>
    /// This is true only while DrawEnforcement sets EnforceToggle.IsOn, so OnToggled can ignore a
    /// Toggled event raised by that redraw and not treat it as the user's request.
    /// </summary>
    private bool _drawing;

    /// <summary>
    /// The categories in the list, in list order. Invoked indices are resolved against this, so it
    /// has to be replaced together with _categories.Items.
    /// </summary>
    private IReadOnlyList<string> _shown = AllCategories;

    public SecurityPage()
    {
        _frame = SettingsFrame.Build(_categories, _search);

        // Because the text is trimmed, a query of only spaces shows every category.
        _search.TextChanged += _ => ShowCategories(_search.Text.Trim());
        _categories.ItemInvoked += index =>
        {
            // An index outside the shown list is ignored rather than thrown on.
            if (index >= 0 && index < _shown.Count)
            {
                Select(_shown[index]);
            }
        };
        EnforceToggle.Toggled += OnToggled;
        CopyUrlButton.Clicked += () =>
        {
            // Nothing is copied before Show, or when the consent answer carries no value.
            var url = _overview?.Consent.Value?.ConsentUrl;
            if (url is not null)
            {
                Scene?.Clipboard?.SetText(url);
            }
        };

        var header = new StackPanel { Spacing = 2, Padding = 16 };
        header.Children.Add(new Label { Text = "Security", FontSize = 17, Bounds = SKRect.Create(0, 0, 400, 24) });
        header.Children.Add(Summary);

        RowSpacing = 0;
        ColumnSpacing = 0;
        // A fixed 64-pixel row holds the title and Summary, and the settings frame takes the rest.
        Rows.Add(GridLength.Pixels(64));
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(header, 0, 0);
        Add(_frame.Root, 1, 0);

        // This fills the list and selects Enforcement, which shows the "Not read yet" notice
        // because no overview exists yet.
        ShowCategories(string.Empty);
    }

    /// <inheritdoc />
    public float CollapseWidth { get; set; }

    /// <summary>The markup mounted into the two boxes.</summary>
    public SettingsFrame Frame => _frame;

    /// <summary>Which arrangement is shown.</summary>
    public string Pattern => _frame.Pattern;

    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>Category names, as currently shown after filtering.</summary>
    public IReadOnlyList<string> Categories => _shown;

    /// <summary>The category whose editor is open.</summary>
    public string? Selected { get; private set; }

    /// <summary>
    /// Show replaces this with the overview's summary; until then it reads as loading.
    /// </summary>
    public Label Summary { get; } = new() { FontSize = 12.5f, Text = "Reading the platform…", Bounds = SKRect.Create(0, 0, 400, 18) };

    public ToggleSwitch EnforceToggle { get; } = new() { Text = "Enforce roles", Bounds = SKRect.Create(0, 0, 240, 28) };

    /// <summary>
    /// One InfoBar is shared by the unanswered notice in Select and the consent warning in
    /// DrawConsent, so its Severity, Title and Message are overwritten on every use.
    /// </summary>
    public InfoBar Notice { get; } = new() { IsClosable = false, WrapMessage = true, Bounds = SKRect.Create(0, 0, 532, 72) };

    public Button CopyUrlButton { get; } = new() { Text = "Copy URL", Variant = ButtonVariant.Soft, Glyph = ModuleShell.GlyphFor("content_copy"), Bounds = SKRect.Create(0, 0, 98, 28) };

    /// <summary>
    /// Disabled: there is no way to open a browser from this module, so the URL is copied instead.
    /// </summary>
    public Button OpenConsentButton { get; } = new()
    {
        Text = "Open consent page",
        Variant = ButtonVariant.Outline,
        Glyph = ModuleShell.GlyphFor("open_in_full"),
        IsEnabled = false,
        Tooltip = "This install has no way to open a browser from Administration; copy the URL instead.",
        Bounds = SKRect.Create(0, 0, 162, 28),
    };

    /// <summary>
    /// Disabled rather than missing: the platform has no endpoint for moving the bootstrap
    /// administrator, so there is nothing to call.
    /// </summary>
    public Button TransferButton { get; } = new()
    {
        Text = "Transfer…",
        Variant = ButtonVariant.Soft,
        IsEnabled = false,
        Tooltip = "The platform has no endpoint for transferring the bootstrap administrator yet.",
        Bounds = SKRect.Create(0, 0, 96, 28),
    };

    /// <summary>
    /// The name/value pairs of the open editor. Each Draw method rebuilds them and the notice path
    /// empties them, and AddFacts renders exactly this list.
    /// </summary>
    public IReadOnlyList<(string Name, string Value)> Facts { get; private set; } = [];

    /// <summary>
    /// Holds the confirmation dialog while a switch-off is pending, otherwise null.
    /// </summary>
    public Dialog? OpenConfirm { get; private set; }

    /// <summary>
    /// The user asked to turn enforcement on, or confirmed turning it off. The page only asks; the
    /// handler applies the change.
    /// </summary>
    public event Action<bool>? EnforcementRequested;

    public override void Layout()
    {
        // A CollapseWidth above zero overrides the page's own width for the frame's arrangement;
        // zero falls back to Bounds.Width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    /// <summary>
    /// Draws an overview. Answer-aware per panel: an item the platform did not answer is shown as
    /// such, with why.
    /// </summary>
    public void Show(SecurityOverview overview)
    {
        ArgumentNullException.ThrowIfNull(overview);
        // The overview is stored before selecting because Select reads it.
        _overview = overview;
        Summary.Text = overview.Summary;
        // This keeps the open category across redraws, and opens Enforcement when none is open
        // yet.
        Select(Selected ?? Enforcement);
    }

    /// <summary>
    /// Resolves a pending switch-off. The dialog has to be closed before drawing again, or the
    /// toggle would silently stay off.
    /// </summary>
    public void Confirm(bool turnOff)
    {
        var dialog = OpenConfirm;
        // OpenConfirm is cleared before the dialog closes, so if closing runs the dismiss callback
        // from OnToggled, that callback sees null and does not cancel a second time.
        OpenConfirm = null;
        if (dialog is not null)
        {
            Scene?.CloseDialog(dialog);
        }

        if (turnOff)
        {
            // This only requests the change: the toggle stays off on screen until the handler
            // applies it and a later Show redraws it.
            EnforcementRequested?.Invoke(false);
        }
        else
        {
            // This redraws the Enforcement editor, which sets the toggle back to the overview's
            // value.
            Select(Enforcement);
        }
    }

    private void OnToggled(bool on)
    {
        // The toggle event came from DrawEnforcement's redraw, not from the user.
        if (_drawing)
        {
            return;
        }

        if (on)
        {
            // Turning enforcement on needs no confirmation.
            EnforcementRequested?.Invoke(true);
            return;
        }

        // Staying on is the answer unless the user confirms. The toggle is already off on screen, so
        // cancelling has to set it back — that is what Confirm(false) does.
        OpenConfirm = ConfirmDialog();
        // The callback runs when the dialog is dismissed without a button, and it cancels only
        // while the dialog is still pending.
        Scene?.ShowDialog(OpenConfirm, () =>
        {
            if (OpenConfirm is not null)
            {
                Confirm(turnOff: false);
            }
        });
    }

    private Dialog ConfirmDialog()
    {
        var dialog = new Dialog
        {
            Title = "Turn enforcement off?",
            TitleGlyph = ModuleShell.GlyphFor("lock"),
            Width = 440,
        };
        dialog.Content = new InfoBar
        {
            Severity = InfoBarSeverity.Warning,
            Title = "Every member can do everything",
            Message = "With enforcement off, every authenticated member of your organisation passes every permission check.",
            IsClosable = false,
            WrapMessage = true,
            Bounds = SKRect.Create(0, 0, 408, 96),
        };

        // Both buttons go through Confirm, which also closes the dialog.
        var keep = new Button { Text = "Cancel", Variant = ButtonVariant.Soft, Glyph = ModuleShell.GlyphFor("close") };
        var turnOff = new Button { Text = "Turn off", Variant = ButtonVariant.Danger, Glyph = ModuleShell.GlyphFor("lock") };
        keep.Clicked += () => Confirm(turnOff: false);
        turnOff.Clicked += () => Confirm(turnOff: true);
        dialog.Buttons.Add(keep);
        dialog.Buttons.Add(turnOff);
        return dialog;
    }

    private void ShowCategories(string query)
    {
        // This is a case-insensitive substring match, and an empty query keeps every category; for
        // example, "con" leaves only Graph consent.
        _shown = [.. AllCategories.Where(c => query.Length == 0 || c.Contains(query, StringComparison.OrdinalIgnoreCase))];
        _categories.Items.Clear();
        _categories.Items.AddRange(_shown);

        // A selection that is still visible is kept, so typing does not rebuild the editor.
        if (Selected is not null && _shown.Contains(Selected))
        {
            return;
        }

        // When nothing matches, the previous editor stays open and Selected keeps its old name.
        if (_shown.Count > 0)
        {
            Select(_shown[0]);
        }
    }

    /// <summary>Opens a category's editor.</summary>
    public void ShowCategory(string category) => Select(category);

    private void Select(string category)
    {
        Selected = category;

        var editors = new StackPanel { Spacing = 12, Padding = 16 };
        editors.Children.Add(new Label { Text = category.ToUpperInvariant(), FontSize = 11, Bold = true, Bounds = SKRect.Create(0, 0, 532, 16) });

        // Graph consent depends on the consent answer, while the other two categories both draw
        // from Config.
        var unanswered = category == GraphConsent ? Unanswered(_overview?.Consent) : Unanswered(_overview?.Config);
        if (_overview is null || unanswered is not null)
        {
            // Missing access or sign-in is a warning. Any other unanswered reach, and the
            // not-yet-read case where unanswered is null, is an error.
            Notice.Severity = unanswered?.Reach is PlatformReach.Forbidden or PlatformReach.Unauthenticated ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
            Notice.Title = _overview is null ? "Not read yet" : "The platform did not answer";
            Notice.Message = unanswered?.Detail ?? "Security is read when Administration opens.";
            editors.Children.Add(Notice);
            // Facts is emptied so it never describes an editor that is not shown.
            Facts = [];
        }
        else
        {
            // This is reached only when the answer this category depends on was answered.
            switch (category)
            {
                case Enforcement:
                    DrawEnforcement(editors, _overview.Config.Value!);
                    break;
                case GraphConsent:
                    DrawConsent(editors, _overview.Consent.Value!);
                    break;
                default:
                    DrawAdministrators(editors, _overview.Config.Value!);
                    break;
            }
        }

        _frame.ShowCategory(editors);
        Layout();
    }

    private void DrawEnforcement(StackPanel editors, SecurityState state)
    {
        // The flag is set so OnToggled ignores the Toggled event caused by this assignment.
        _drawing = true;
        EnforceToggle.IsOn = state.Enforcement;
        _drawing = false;
        editors.Children.Add(EnforceToggle);

        Facts =
        [
            ("Enforce roles", state.Enforcement ? "On" : "Off"),
            ("Configuration version", state.ConfigVersion.ToString()),
        ];
        AddFacts(editors);
    }

    private void DrawConsent(StackPanel editors, GraphConsent consent)
    {
        // The warning appears only while the fallback is enabled and consent has not been granted.
        if (consent.Enabled && !consent.Granted)
        {
            Notice.Severity = InfoBarSeverity.Warning;
            Notice.Title = "Consent required";
            Notice.Message = "People in more than 200 groups carry no groups claim; without Graph consent they resolve to NO teams and lose access rather than gain it.";
            editors.Children.Add(Notice);
        }

        var facts = new List<(string Name, string Value)>
        {
            ("Status", !consent.Enabled ? "Fallback off" : consent.Granted ? "Granted" : "Not granted"),
        };
        // Each permission adds two rows, so with the two listed permissions the consent editor has
        // six facts, including Status and the URL.
        foreach (var (permission, used) in GraphPermissions)
        {
            facts.Add(("Permission", permission));
            facts.Add(("Used for", used));
        }

        facts.Add(("Consent URL", consent.ConsentUrl));
        Facts = facts;
        AddFacts(editors);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Bounds = SKRect.Create(0, 0, 532, 28) };
        actions.Children.Add(CopyUrlButton);
        actions.Children.Add(OpenConsentButton);
        editors.Children.Add(actions);
    }

    private void DrawAdministrators(StackPanel editors, SecurityState state)
    {
        Facts =
        [
            ("Bootstrap administrator", state.BootstrapAdminOid),
            ("Role", "Tenant Admin"),
        ];
        AddFacts(editors);
        editors.Children.Add(TransferButton);
    }

    private void AddFacts(StackPanel editors)
    {
        // The height is 30 pixels per fact, matching the fixed row height added below; six facts
        // give 180.
        var grid = new Grid { Bounds = SKRect.Create(0, 0, 532, 30 * Facts.Count) };
        grid.Columns.Add(GridLength.Pixels(160));
        grid.Columns.Add(GridLength.Star(1));
        for (var i = 0; i < Facts.Count; i++)
        {
            grid.Rows.Add(GridLength.Pixels(30));
            grid.Add(new Label { Text = Facts[i].Name, FontSize = 12.5f }, i, 0);
            grid.Add(new Label { Text = Facts[i].Value, FontSize = 12.5f }, i, 1);
        }

        editors.Children.Add(grid);
    }

    /// <summary>
    /// This returns null both when there is no answer and when the answer is answered, so Select
    /// separates "not read yet" by checking _overview itself.
    /// </summary>
    private static (PlatformReach Reach, string Detail)? Unanswered<T>(PlatformAnswer<T>? answer) =>
        answer is null || answer.IsAnswered ? null : (answer.Reach, answer.Detail);
}
