/*
 * A settings panel that shows one of two sub-views at a time: a library of skill cards, or an
 * inline SKILL.md editor for one skill. The host pushes data in through SetSkills and ShowEditor,
 * and the panel answers user actions only by raising NewSkillRequested, OpenRequested,
 * DeleteRequested and SaveRequested; no disk access happens here. Every view change runs
 * MountView, which replaces the child set, and then Layout, which places the mounted children by
 * hand for the current view. The state shared across these calls is _view, Editing and Skills;
 * Editing decides whether Save is mounted and whether fields accept input. ChatToolLine renders
 * one tool call's phase as a single prefixed text line.
 */
using Ixrito;
using SkiaSharp;

// File-system skill management — OUTSIDE the enablement family system. This page manages
// skill DIRECTORIES under the attached root. Enablement is per agent and lives in the Agent
// editor's Access tab.
namespace Ixrito.Chat;

/// <summary>
/// Configure → Skills → Agent skills. A vertical list of skill CARDS (Open · Delete per card)
/// and an inline editor for the selected skill's SKILL.md: frontmatter fields
/// (name/description/license/compatibility) with a character counter on the description, the
/// resource file list and the raw body. Save hands the edited fields back to the caller. The
/// progressive-disclosure and enablement guidance sits beside the list, on the configure page —
/// never inside skill DETAILS.
/// </summary>
public sealed class ChatSkillsSection : Panel
{
    /// <summary>
    /// Spacing between the two stacked side cards, and between the license and compatibility halves
    /// in the editor.
    /// </summary>
    private const float Gap = 12f;
    /// <summary>
    /// Used both as the list item height and as the vertical advance after the 44-high root card,
    /// which leaves a 12-unit gap below it.
    /// </summary>
    private const float RowHeight = 56f;
    private const float HeaderHeight = 44f;
    private const float SideWidth = 300f;
    /// <summary>
    /// Width threshold shared by both views: at 800 or more, the library puts the info cards in a
    /// right rail and the editor splits into two columns.
    /// </summary>
    private const float SideMinContent = 800f;
    private const float FieldHeight = 30f;
    /// <summary>
    /// Also reused as the height of the New skill, Save and Cancel buttons.
    /// </summary>
    private const float FileRowHeight = 28f;

    private readonly Label _libraryLabel = Section("SKILL LIBRARY");
    private readonly Button _newSkill;
    private readonly SkillRootCard _root = new();
    private readonly ListView _rows = new()
    {
        ShowBorder = false,
        Background = SKColors.Transparent,
        ItemHeight = RowHeight,
        ItemSpacing = 6,
        ScrollbarGutter = 0,
        Padding = 0,
    };
    /// <summary>
    /// Mounted in place of _rows when Skills is empty. MountView and LayoutLibrary both make that
    /// choice from Skills.Count.
    /// </summary>
    private readonly TextBlock _empty = Caption("No skills of your own yet. Create one here, or drop " +
        "a folder containing SKILL.md into the skills root above — both arrive the same way.");
    private readonly InfoCard _disclosure = new("Progressive disclosure.",
        "Only name + description are advertised to the model (~100 tokens per skill); the " +
        "SKILL.md body loads via load_skill when the agent judges it relevant, resources on " +
        "demand after that.");
    private readonly InfoCard _enablement = new("Enablement is per agent.",
        "This page manages the skills themselves; which agent may use which skill is the Skills " +
        "family in the Agent editor's Access tab. Read-only skill tools auto-approve. Skills " +
        "never execute their scripts.");

    private readonly Label _editorName = new() { FontSize = 15, Bold = true };
    private readonly Label _frontmatterLabel = Section("FRONTMATTER");
    private readonly Label _nameLabel = Field("Name — equals the directory · lowercase and hyphens · ≤64");
    /// <summary>
    /// Always disabled, whatever the skill's read-only flag, yet its text is still passed into the
    /// draft on save.
    /// </summary>
    private readonly TextBox _name = new() { IsEnabled = false };
    private readonly Label _descriptionLabel = Field("Description — what the model sees before loading");
    private readonly TextArea _description = new() { WordWrap = true, FontSize = 12.5f };
    private readonly Label _counter = new() { FontSize = 10.5f };
    private readonly Label _licenseLabel = Field("License (optional)");
    private readonly TextBox _license = new();
    private readonly Label _compatibilityLabel = Field("Compatibility (optional · ≤500)");
    private readonly TextBox _compatibility = new();
    private readonly InfoCard _guidance = new("", "Keep SKILL.md under ~500 lines (≤5000 tokens) — " +
        "load_skill returns the whole body. Push depth into references/ and let the agent read them " +
        "on demand.");
    private readonly Label _filesLabel = Section("FILES");
    private readonly StackPanel _files = new() { Spacing = 0, AutoSize = true, StretchCross = true };
    private readonly Card _filesCard = new() { CornerRadius = 8, Elevated = false, ShowBorder = false,
        PaddingX = 12, PaddingY = 8 };
    private readonly TextBlock _filesNote = Caption("Files are managed on disk; this list mirrors " +
        "the folder. Built-in skills open read-only — no Save.");
    private readonly Label _bodyLabel = Section("SKILL.MD BODY");
    private readonly Label _bodyMeta = new() { FontSize = 10.5f };
    private readonly TextArea _body = new()
    {
        ShowLineNumbers = true,
        FontSize = 12.5f,
        Monospace = true,
        WordWrap = true,
    };
    private readonly Button _cancel;
    private readonly Button _save;

    /// <summary>
    /// ShowEditor and ShowLibrary are the only writers; before either runs, it holds the enum's
    /// default value.
    /// </summary>
    private SkillsView _view;

    /// <summary>The composed library, built-ins first (application-composed, read-only view).</summary>
    public IReadOnlyList<SkillEntry> Skills { get; private set; } = Array.Empty<SkillEntry>();

    /// <summary>
    /// Cancel goes straight to ShowLibrary without raising any event. MountView runs at the end so
    /// the panel has children before the first SetSkills call.
    /// </summary>
    public ChatSkillsSection()
    {
        _newSkill = new Button { Text = "New skill", Glyph = IconGlyph.Add, Variant = ButtonVariant.Primary };
        _newSkill.Clicked += () => NewSkillRequested?.Invoke();
        _cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Ghost };
        _cancel.Clicked += ShowLibrary;
        _save = new Button { Text = "Save", Variant = ButtonVariant.Primary };
        _save.Clicked += RaiseSave;
        _description.TextChanged += _ => UpdateCounter();
        _filesCard.Children.Add(_files);
        MountView();
    }

    // ---- Events --------------------------------------------------------------------------
    public event Action? NewSkillRequested;

    /// <summary>Save fires with the edited skill and the field values it composes.</summary>
    public event Action<SkillEntry, SkillDraft>? SaveRequested;

    public event Action<SkillEntry>? DeleteRequested;

    /// <summary>Raised by a card's Open action.</summary>
    public event Action<SkillEntry>? OpenRequested;

    // ---- Application surface -------------------------------------------------------------
    /// <summary>Which sub-view is showing — library or the inline SKILL.md editor.</summary>
    public SkillsView View => _view;

    /// <summary>
    /// Set by ShowEditor and cleared by ShowLibrary. RaiseSave, MountView and LayoutEditor read it
    /// to decide whether saving is possible.
    /// </summary>
    public SkillEntry? Editing { get; private set; }

    /// <summary>Fill the library from a fresh discovery result and the attached root path.</summary>
    public void SetSkills(IReadOnlyList<SkillEntry> skills, string? rootPath)
    {
        // The view is not changed here, so an open editor stays open after a reload. Example:
        // rootPath set, 5 skills, 2 built in gives "reported by the runner · searched 2 levels
        // deep · 5 skills, 2 built in".
        Skills = skills;
        int builtIn = skills.Count(s => s.Source == SkillSource.BuiltIn);
        _root.Path = rootPath ?? "No skills folder — built-ins only";
        _root.Summary = rootPath is null
            ? $"no runner attached · {builtIn} built in"
            : $"reported by the runner · searched 2 levels deep · {skills.Count} skills, {builtIn} built in";
        _rows.Items.Clear();
        foreach (SkillEntry skill in skills) _rows.Items.Add(skill);
        // The template is assigned only on the first call. Later reloads reuse it, and rows are
        // rebound to new items through BindItem.
        _rows.ItemTemplate ??= new() { CreateItem = CreateRow, BindItem = (element, item, _) => ((SkillRow)element).Bind((SkillEntry)item) };
        _rows.Refresh();
        MountView();
        Layout();
    }

    /// <summary>Show the inline editor for a skill, filling every field from its current draft.</summary>
    public void ShowEditor(SkillEntry skill, SkillDraft draft)
    {
        Editing = skill;
        _editorName.Text = skill.Name;
        _name.Text = draft.Name;
        _description.Text = draft.Description;
        _license.Text = draft.License ?? "";
        _compatibility.Text = draft.Compatibility ?? "";
        _body.Text = draft.Body;
        // Read-only skills get every editable field disabled; _name stays disabled in all cases.
        _description.IsEnabled = !skill.ReadOnly;
        _body.IsEnabled = !skill.ReadOnly;
        _license.IsEnabled = !skill.ReadOnly;
        _compatibility.IsEnabled = !skill.ReadOnly;
        // The children are copied with ToList first, so the collection is not modified while it is
        // being enumerated.
        foreach (UiElement child in _files.Children.ToList()) _files.Children.Remove(child);
        // Resources are listed before scripts. Each row gets only a fixed height, with its width
        // left at zero.
        foreach (string resource in skill.Resources)
            _files.Children.Add(new SkillFileRow(resource) { Bounds = SKRect.Create(0, 0, 0, FileRowHeight) });
        foreach (string script in skill.Scripts)
            _files.Children.Add(new SkillFileRow(script, isScript: true) { Bounds = SKRect.Create(0, 0, 0, FileRowHeight) });
        // Refreshes the counter for the newly loaded description.
        UpdateCounter();
        // _view must be set before MountView, or the library children would be mounted again.
        _view = SkillsView.Editor;
        MountView();
        Layout();
    }

    /// <summary>Return to the library view (Cancel, or after a save).</summary>
    public void ShowLibrary()
    {
        // With Editing cleared, a stale Save click does nothing in RaiseSave, and the next editor
        // mount has no skill until ShowEditor sets one.
        Editing = null;
        _view = SkillsView.Library;
        MountView();
        Layout();
    }

    // ---- Test surface --------------------------------------------------------------------
    public string CounterTextForTest => _counter.Text;
    public Button NewSkillButtonForTest => _newSkill;
    public Button SaveButtonForTest => _save;
    public TextArea DescriptionForTest => _description;
    public Card FilesCardForTest => _filesCard;
    public IReadOnlyList<string> FileLabelsForTest =>
        _files.Children.OfType<SkillFileRow>().Select(r => r.Label).ToList();

    /// <summary>Visible dataset rows after an attach-triggered load — the cards, not the empty state.</summary>
    public IReadOnlyList<SkillRow> RowsForTest
    {
        get
        {
            // Walks the whole subtree under _rows, recursing into every child, including rows
            // themselves. It keeps only SkillRows with a non-zero height, so unused template rows
            // are left out.
            var found = new List<SkillRow>();
            void Collect(UiElement element)
            {
                foreach (UiElement child in element.Children)
                {
                    if (child is SkillRow row)
                    {
                        if (row.Bounds.Height > 0) found.Add(row);
                    }
                    Collect(child);
                }
            }
            Collect(_rows);
            return found;
        }
    }

    /// <summary>What each visible card displays — title, description, tag line, resource count.</summary>
    public IReadOnlyList<string> RowSummariesForTest => RowsForTest.Select(r => r.Summary).ToList();

    // ---- Input ---------------------------------------------------------------------------
    private void RaiseSave()
    {
        // Read-only is checked here too, not just by leaving Save unmounted. Blank license and
        // compatibility become null through Nullable; name, description and body are passed
        // exactly as typed. The view is not closed here.
        SkillEntry? skill = Editing;
        if (skill is null || skill.ReadOnly) return;
        SaveRequested?.Invoke(skill, new SkillDraft(
            _name.Text,
            _description.Text,
            Nullable(_license.Text),
            Nullable(_compatibility.Text),
            _body.Text));
    }

    private void UpdateCounter()
    {
        // A description whose length equals the limit keeps the disabled colour; only one
        // character over it turns the counter to the failure colour.
        int count = _description.Text.Length;
        _counter.Text = $"{count} / {SkillLimits.MaxDescription}";
        _counter.Color = count > SkillLimits.MaxDescription ? Theme.Current.Color.StatusFail : Theme.Current.Color.TextDisabled;
    }

    // ---- Layout --------------------------------------------------------------------------
    // The library and the editor are two different pages, so mount exactly one into our children.
    private void MountView()
    {
        // The children are snapshotted before removal, so nothing from the previous view stays
        // mounted.
        foreach (UiElement child in Children.ToList()) Children.Remove(child);
        if (_view == SkillsView.Library)
        {
            Children.Add(_libraryLabel);
            Children.Add(_newSkill);
            Children.Add(_root);
            // Exactly one of the empty caption and the list is mounted, chosen from the same
            // Skills.Count check as LayoutLibrary.
            Children.Add(Skills.Count == 0 ? _empty : _rows);
            Children.Add(_disclosure);
            Children.Add(_enablement);
            return;
        }
        Children.Add(_editorName);
        Children.Add(_cancel);
        // Save is left out for read-only skills, and also when Editing is null.
        if (Editing is { ReadOnly: false }) Children.Add(_save);
        Children.Add(_frontmatterLabel);
        Children.Add(_nameLabel);
        Children.Add(_name);
        Children.Add(_descriptionLabel);
        Children.Add(_description);
        Children.Add(_counter);
        Children.Add(_licenseLabel);
        Children.Add(_license);
        Children.Add(_compatibilityLabel);
        Children.Add(_compatibility);
        Children.Add(_guidance);
        Children.Add(_filesLabel);
        Children.Add(_filesCard);
        Children.Add(_filesNote);
        Children.Add(_bodyLabel);
        Children.Add(_bodyMeta);
        Children.Add(_body);
    }

    public override void Layout()
    {
        // The children are positioned before base.Layout runs, so the base pass sees the final
        // bounds.
        if (_view == SkillsView.Library) LayoutLibrary();
        else LayoutEditor();
        base.Layout();
    }

    private void LayoutLibrary()
    {
        // Example: at width 1000 the side rail is on, listRight is Right − 324, and the list
        // column is 676 wide; below 800 the list spans the full width.
        bool sideRail = Bounds.Width >= SideMinContent;
        float listRight = sideRail ? Bounds.Right - SideWidth - 24 : Bounds.Right;
        float width = Math.Max(0, listRight - Bounds.Left);
        float y = Bounds.Top;

        _libraryLabel.ArrangeExact(SKRect.Create(Bounds.Left, y + 6, 200, 16));
        const float newWidth = 110f;
        // Right-aligned to the list's right edge, not to the panel's, so it never sits over the
        // rail.
        _newSkill.ArrangeExact(SKRect.Create(listRight - newWidth, y, newWidth, FileRowHeight));
        y += 40;

        _root.ArrangeExact(SKRect.Create(Bounds.Left, y, width, HeaderHeight));
        y += RowHeight;

        float listHeight = Math.Max(0, Bounds.Bottom - y);
        // The empty caption has a fixed 60 height, while the list takes all the remaining height,
        // clamped at 0.
        if (Skills.Count == 0)
            _empty.ArrangeExact(SKRect.Create(Bounds.Left, y, width, 60));
        else
            _rows.ArrangeExact(SKRect.Create(Bounds.Left, y, width, listHeight));

        if (!sideRail)
        {
            // On narrow widths the info cards stay mounted but get an empty rect, which keeps them
            // out of sight.
            _disclosure.ArrangeExact(SKRect.Empty);
            _enablement.ArrangeExact(SKRect.Empty);
            return;
        }
        float sideLeft = Bounds.Right - SideWidth;
        // The rail starts 34 below the top, and each card's height is measured at the rail width,
        // so the second card sits directly under the first plus Gap.
        float cy = Bounds.Top + 34;
        float disclosureHeight = _disclosure.MeasureHeight(SideWidth);
        _disclosure.ArrangeExact(SKRect.Create(sideLeft, cy, SideWidth, disclosureHeight));
        cy += disclosureHeight + Gap;
        _enablement.ArrangeExact(SKRect.Create(sideLeft, cy, SideWidth, _enablement.MeasureHeight(SideWidth)));
    }

    private void LayoutEditor()
    {
        float y = Bounds.Top;

        _editorName.ArrangeExact(SKRect.Create(Bounds.Left, y + 4, 320, 20));
        const float buttonWidth = 78f;
        float buttonsLeft = Bounds.Right - buttonWidth;
        // Save is always arranged, even when it is not mounted. Cancel moves left by 86 (the
        // button width plus 8) only when Save is shown; otherwise it takes Save's spot.
        _save.ArrangeExact(SKRect.Create(buttonsLeft, y, buttonWidth, FileRowHeight));
        _cancel.ArrangeExact(SKRect.Create(buttonsLeft - (Editing is { ReadOnly: false } ? buttonWidth + 8 : 0), y, buttonWidth, FileRowHeight));
        y += 46;

        bool sideRail = Bounds.Width >= SideMinContent;
        // Example: width 1000 gives two 488-wide columns with a 24 gutter; width 600 gives one
        // 600-wide column.
        float column = sideRail ? (Bounds.Width - 24) / 2f : Bounds.Width;
        float left = Bounds.Left;
        float columnTop = y;

        // Frontmatter column
        _frontmatterLabel.ArrangeExact(SKRect.Create(left, y, column, 16));
        y += 22;
        _nameLabel.ArrangeExact(SKRect.Create(left, y, column, 16));
        y += 18;
        _name.ArrangeExact(SKRect.Create(left, y, column, FieldHeight));
        y += 42;
        _descriptionLabel.ArrangeExact(SKRect.Create(left, y, column, 16));
        y += 18;
        _description.ArrangeExact(SKRect.Create(left, y, column, 76));
        y += 80;
        _counter.ArrangeExact(SKRect.Create(left, y, column, 14));
        y += 18;
        // Example: a 488 column gives two 238-wide halves separated by Gap.
        float half = (column - Gap) / 2f;
        _licenseLabel.ArrangeExact(SKRect.Create(left, y, half, 16));
        _compatibilityLabel.ArrangeExact(SKRect.Create(left + half + Gap, y, half, 16));
        y += 18;
        _license.ArrangeExact(SKRect.Create(left, y, half, FieldHeight));
        _compatibility.ArrangeExact(SKRect.Create(left + half + Gap, y, half, FieldHeight));
        y += 42;
        float guidanceHeight = _guidance.MeasureHeight(column);
        _guidance.ArrangeExact(SKRect.Create(left, y, column, guidanceHeight));
        y += guidanceHeight + 18;
        _filesLabel.ArrangeExact(SKRect.Create(left, y, column, 16));
        y += 22;
        // Example: 3 file rows give 3 × 28 + 16 = 100, and an empty list still gets 16 for the
        // card padding.
        float filesHeight = Math.Max(0, _files.Children.Count * FileRowHeight) + 16;
        _filesCard.ArrangeExact(SKRect.Create(left, y, column, filesHeight));
        y += filesHeight + 6;
        _filesNote.ArrangeExact(SKRect.Create(left, y, column, FieldHeight));
        y += 36;

        // Body column (right of the frontmatter on wide content, below it on narrow)
        float bodyLeft = sideRail ? Bounds.Left + column + 24 : Bounds.Left;
        // Wide layouts start the body at the top of the frontmatter column; narrow layouts start
        // it below the files note.
        float bodyY = sideRail ? columnTop : y;
        _bodyLabel.ArrangeExact(SKRect.Create(bodyLeft, bodyY, 200, 16));
        // The line count is refreshed only when Layout runs, not on each keystroke in the body.
        _bodyMeta.Text = $"markdown · {CountLines(_body.Text)} lines";
        _bodyMeta.ArrangeExact(SKRect.Create(bodyLeft + column - 200, bodyY, 200, 16));
        float editorTop = bodyY + 22;
        // The body editor fills the space down to the panel's bottom, clamped at 0 when the
        // frontmatter already reaches past it.
        _body.ArrangeExact(SKRect.Create(bodyLeft, editorTop, column, Math.Max(0, Bounds.Bottom - editorTop)));
    }

    /// <summary>
    /// Example: "a\nb" and "a\n" both count 2 lines, while an empty string counts 0.
    /// </summary>
    private static int CountLines(string text) => text.Length == 0 ? 0 : text.AsSpan().Count('\n') + 1;

    // ---- Presentation helpers ------------------------------------------------------------
    private static Label Section(string text) => new() { Text = text, FontSize = 11, Color = Theme.Current.Color.TextMuted };

    private static Label Field(string text) => new() { Text = text, FontSize = 11.5f, Color = Theme.Current.Color.TextMuted };

    private static TextBlock Caption(string text) => new()
        { Text = text, FontSize = 10.5f, Color = Theme.Current.Color.TextDisabled, LineSpacing = 1.5f };

    /// <summary>
    /// The handlers read row.Skill at click time, so a row rebound to another skill reports the new
    /// one. A row with no skill bound raises nothing.
    /// </summary>
    private UiElement CreateRow()
    {
        var row = new SkillRow();
        row.Opened += () => { if (row.Skill is { } target) OpenRequested?.Invoke(target); };
        row.Deleted += () => { if (row.Skill is { } target) DeleteRequested?.Invoke(target); };
        return row;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; any other value is returned untrimmed.
    /// </summary>
    internal static string? Nullable(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>
/// One execution beat in the turn popup: a single line per tool call — "· name — detail …"
/// while running, "● name — detail" on success, "× name — detail" on failure (tinted with the
/// failure colour) — so a long investigation reads as a vertical list.
/// </summary>
public sealed class ChatToolLine : TextBlock
{
    public string ToolName { get; }
    public bool Running { get; private set; }

    /// <summary>
    /// ToolName is fixed from the first event, while later calls to Update may change the text and
    /// colour.
    /// </summary>
    public ChatToolLine(ChatToolEvent e)
    {
        ToolName = e.Name;
        FontSize = 11f;
        Update(e);
    }

    public void Update(ChatToolEvent e)
    {
        // Running is true only for the Running phase; Failed and every other phase clear it.
        Running = e.Phase == ChatToolPhase.Running;
        // Example: with name "grep" and detail "src", a Running event shows "· grep — src …". With
        // no detail, the dash is dropped entirely.
        string detail = string.IsNullOrEmpty(e.Detail) ? "" : $" — {e.Detail}";
        // Any phase other than Running and Failed renders with the success dot.
        Text = e.Phase switch
        {
            ChatToolPhase.Running => $"· {e.Name}{detail} …",
            ChatToolPhase.Failed => $"× {e.Name}{detail}",
            _ => $"● {e.Name}{detail}",
        };
        // Color is assigned on every update, so a line that leaves the Failed phase has it set
        // back to null.
        Color = e.Phase == ChatToolPhase.Failed ? Theme.Current.Color.StatusFail : null;
    }
}
