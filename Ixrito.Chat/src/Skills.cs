/*
 * Builds the widgets for a Skills section: a card for the folder skills are read from, a row per
 * skill with edit and delete buttons, rows for a skill's supporting files, and an informational
 * callout. Each widget is a Panel that adds its child icons, labels or buttons in its constructor
 * and places them by hand in Layout, reading colors from Theme.Current on every pass. Text that
 * may overflow is kept in a field apart from its label and cut to width by SkillText.Fit during
 * Layout, so a new value shows only after the next layout pass. Widths come from character counts
 * times font size and the theme's FontScale rather than from measured text.
 */
using System;
using System.IO;
using System.Text.Json;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// Limits for skills.
/// </summary>
public static class SkillLimits
{
    public static int MaxDescription { get; set; } = 1024;
}

/// <summary>
/// Single-line text trimmed to a width, with a trailing ellipsis.
/// </summary>
internal static class SkillText
{
    /// <summary>
    /// Assumes each character is half of fontSize scaled by FontScale, keeps as many as fit and
    /// ends with an ellipsis. Example: width 100, fontSize 10, FontScale 1 gives charWidth 5 and
    /// max 20, so a 30-character text becomes its first 19 characters, trailing spaces trimmed,
    /// plus "…". A width of zero or less, or empty text, comes back unchanged.
    /// </summary>
    public static string Fit(string text, float width, float fontSize)
    {
        if (width <= 0f || text.Length is 0) return text;
        float charWidth = fontSize * Theme.Current.Typography.FontScale * 0.5f;
        // The 0.1 floor keeps a zero font size or scale from dividing by zero; when max is 0 or 1,
        // Math.Max(1, max - 1) still keeps one character before the ellipsis.
        int max = (int)(width / Math.Max(0.1f, charWidth));
        return text.Length > max ? string.Concat(text.AsSpan(0, Math.Max(1, max - 1)).TrimEnd(), "…") : text;
    }
}

/// <summary>
/// A card showing where skills are read from, on the Skills section.
/// </summary>
public sealed class SkillRootCard : Panel
{
    private readonly Icon _glyph = new() { Glyph = IconGlyph.Folder };
    private readonly Label _path = new() { FontSize = 12 };
    private readonly Label _summary = new() { FontSize = 11 };

    public SkillRootCard()
    {
        CornerRadius = 8;
        Children.Add(_glyph);
        Children.Add(_path);
        Children.Add(_summary);
    }

    /// <summary>
    /// Path writes straight through to its label, while Summary is held in _summaryText and only
    /// fitted and shown during Layout.
    /// </summary>
    public string Path { get => _path.Text; set => _path.Text = value; }

    private string _summaryText = "";
    public string Summary { get => _summaryText; set => _summaryText = value; }

    protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.Surface;

    public override void Layout()
    {
        var theme = Theme.Current;
        _path.Color = theme.Color.Text;
        _summary.Color = theme.Color.TextMuted;

        // Everything is centered on MidY; the path takes its estimated text width, capped at the
        // card width less 40, and the summary gets what remains up to a 14-pixel right margin.
        float x = Bounds.Left + 14, y = Bounds.MidY;
        _glyph.ArrangeExact(SKRect.Create(x, y - 7, 14, 14));
        x += 22;
        float pathWidth = Math.Min(Math.Max(0, Bounds.Width - 40), _path.Text.Length * _path.FontSize * Theme.Current.Typography.FontScale * 0.5f);
        _path.ArrangeExact(SKRect.Create(x, y - 8, pathWidth, 16));
        x += pathWidth + 10;

        float summaryWidth = Math.Max(0, Bounds.Right - x - 14);
        _summary.Text = SkillText.Fit(_summaryText, summaryWidth, _summary.FontSize);
        _summary.ArrangeExact(SKRect.Create(x, y - 7, summaryWidth, 14));
        base.Layout();
    }
}

/// <summary>
/// A skill's row on the Skills section.
/// </summary>
public sealed class SkillRow : Panel
{
    private readonly Label _name = new() { FontSize = 13.5f, Bold = true };
    private readonly Label _source = new() { FontSize = 11 };
    private readonly Label _description = new() { FontSize = 11.5f };
    private readonly Label _scripts = new() { FontSize = 10.5f };
    private readonly Label _resources = new() { FontSize = 10.5f };
    private readonly Button _edit = new() { Glyph = IconGlyph.Gear, Variant = ButtonVariant.Quiet };
    private readonly Button _delete = new() { Glyph = IconGlyph.Clear, Variant = ButtonVariant.Quiet };

    public SkillRow()
    {
        CornerRadius = 8;
        // The edit button raises Opened, the same event as a press elsewhere on the row.
        _edit.Clicked += () => Opened?.Invoke();
        _delete.Clicked += () => Deleted?.Invoke();
        Children.Add(_name);
        Children.Add(_source);
        Children.Add(_description);
        Children.Add(_scripts);
        Children.Add(_resources);
        Children.Add(_edit);
        Children.Add(_delete);
    }

    public SkillRow(SkillEntry skill) : this() => Bind(skill);

    private string _sourceText = "";

    public void Bind(SkillEntry skill)
    {
        Skill = skill;
        _name.Text = skill.Name;
        // Built-in skills show "Built-in"; other skills show the last two segments of their folder
        // path.
        _sourceText = skill.Source == SkillSource.BuiltIn ? "Built-in" : RelativePath(skill.FolderPath);
        _descriptionText = skill.Description;
        // A count of zero gives empty text, which Layout treats as a signal to collapse that
        // label.
        _scripts.Text = skill.Scripts.Count switch { 0 => "", 1 => "1 script · never runs", _ => skill.Scripts.Count + " scripts · never run" };
        _resources.Text = skill.Resources.Count switch { 0 => "", 1 => "1 resource", _ => skill.Resources.Count + " resources" };
        // Only non-built-in skills can be deleted.
        _delete.IsEnabled = skill.Source != SkillSource.BuiltIn;
    }

    public SkillEntry? Skill { get; private set; }

    private string _descriptionText = "";

    /// <summary>
    /// Trims trailing separators, splits on both slash kinds and joins the last two parts with "/":
    /// "C:\skills\demo\" gives "skills/demo", and a single segment comes back alone.
    /// </summary>
    private static string RelativePath(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return "";
        var parts = folder.TrimEnd('/', '\\').Split('/', '\\');
        return parts.Length < 2 ? parts[^1] : parts[^2] + "/" + parts[^1];
    }

    public event Action? Opened;

    public event Action? Deleted;

    public SKRect DeleteBoundsForTest => _delete.Bounds;

    public Button EditButtonForTest => _edit;

    public Button DeleteButtonForTest => _delete;

    /// <summary>
    /// _source.Text is only set in Layout, so before the first layout the source part is empty;
    /// empty parts still leave their separators, since Trim removes only whitespace.
    /// </summary>
    public string Summary => $"{_name.Text} · {_source.Text} · {_scripts.Text} · {_resources.Text}".Trim();

    protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.Surface;

    /// <summary>
    /// Both pointer paths call Open, so a press on a child label opens the skill as well as a press
    /// on the row itself.
    /// </summary>
    public override void OnDescendantPointerDown(PointerEvent e)
    {
        base.OnDescendantPointerDown(e);
        Open(e);
    }

    protected override void OnPointerDown(PointerEvent e)
    {
        base.OnPointerDown(e);
        Open(e);
    }

    private void Open(PointerEvent e)
    {
        // Presses inside the edit or delete bounds are skipped here so delete does not also open
        // the skill; edit raises Opened through its own Clicked handler instead.
        if (_edit.Bounds.Contains(e.Position) || _delete.Bounds.Contains(e.Position)) return;
        Opened?.Invoke();
    }

    public override void Layout()
    {
        var theme = Theme.Current;
        _name.Color = theme.Color.Text;
        _source.Color = theme.Color.TextDisabled;
        _description.Color = theme.Color.TextMuted;
        _scripts.Color = theme.Color.StatusWarnText;
        _resources.Color = theme.Color.TextDisabled;

        // Places from the right edge leftward: delete then edit, each 26 wide, leaving x at Right
        // - 78; then resources (76) and scripts (118) take slots only when their text is
        // non-empty, otherwise they get SKRect.Empty.
        float x = Bounds.Right - 14;
        _delete.ArrangeExact(SKRect.Create(x - 26, Bounds.MidY - 13, 26, 26));
        x -= 30;
        _edit.ArrangeExact(SKRect.Create(x - 26, Bounds.MidY - 13, 26, 26));
        x -= 34;

        if (_resources.Text.Length > 0)
        {
            _resources.ArrangeExact(SKRect.Create(x - 76, Bounds.MidY - 7, 76, 14));
            x -= 84;
        }
        else _resources.ArrangeExact(SKRect.Empty);
        if (_scripts.Text.Length > 0)
        {
            _scripts.ArrangeExact(SKRect.Create(x - 118, Bounds.MidY - 7, 118, 14));
            x -= 126;
        }
        else _scripts.ArrangeExact(SKRect.Empty);

        float left = Bounds.Left + 14;
        float available = Math.Max(0, x - left);
        // Name width assumes 0.58 of the font size per character, capped at the space left of the
        // side labels; the source gets the remainder after an 8-pixel gap.
        float nameWidth = Math.Min(available, _name.Text.Length * _name.FontSize * Theme.Current.Typography.FontScale * 0.58f);
        _name.ArrangeExact(SKRect.Create(left, Bounds.Top + 10, nameWidth, 18));
        float sourceWidth = Math.Max(0, available - nameWidth - 8);
        _source.Text = SkillText.Fit(_sourceText, sourceWidth, _source.FontSize);
        _source.ArrangeExact(SKRect.Create(left + nameWidth + 8, Bounds.Top + 12, sourceWidth, 14));
        // The description sits on a second line at Top + 32 and spans the row less 28 of margins
        // and 66 for the buttons, ignoring the script and resource slots.
        float descriptionWidth = Math.Max(0, Bounds.Width - 28 - 66);
        _description.Text = SkillText.Fit(_descriptionText, descriptionWidth, _description.FontSize);
        _description.ArrangeExact(SKRect.Create(left, Bounds.Top + 32, descriptionWidth, 15));
        base.Layout();
    }
}

/// <summary>
/// One supporting file listed when opening a skill.
/// </summary>
public sealed class SkillFileRow : Panel
{
    private readonly Icon _glyph;
    private readonly Label _path = new() { FontSize = 11.5f };
    private readonly Label _note = new() { FontSize = 10.5f };
    private readonly bool _isScript;

    /// <summary>
    /// Scripts get the code glyph and a warning-colored "never runs" note; other files get the file
    /// glyph and "reads auto".
    /// </summary>
    public SkillFileRow(string relativePath, bool isScript = false)
    {
        _isScript = isScript;
        _glyph = new Icon { Glyph = isScript ? IconGlyph.Code : IconGlyph.File };
        _path.Text = relativePath;
        _note.Text = isScript ? "never runs" : "reads auto";
        Children.Add(_glyph);
        Children.Add(_path);
        Children.Add(_note);
    }

    /// <summary>What the row shows, both scripts and resources.</summary>
    public string Label => _path.Text + " — " + _note.Text;

    public override void Layout()
    {
        var theme = Theme.Current;
        _path.Color = theme.Color.Text;
        _note.Color = _isScript ? theme.Color.StatusWarnText : theme.Color.TextDisabled;
        float y = Bounds.MidY;
        _glyph.ArrangeExact(SKRect.Create(Bounds.Left, y - 6.5f, 13, 13));
        // The path width leaves 120 pixels for the 20-pixel glyph indent and the 92-wide note
        // pinned to the right edge.
        _path.ArrangeExact(SKRect.Create(Bounds.Left + 20, y - 8, Math.Max(0, Bounds.Width - 120), 16));
        _note.ArrangeExact(SKRect.Create(Bounds.Right - 92, y - 7, 92, 14));
        base.Layout();
    }
}

/// <summary>
/// An informational callout on a section, in the surface color.
/// </summary>
public sealed class InfoCard : Panel
{
    private readonly Label _title = new() { FontSize = 11.5f, Bold = true };
    private readonly TextBlock _body = new() { FontSize = 11, LineSpacing = 1.5f };

    /// <summary>
    /// An empty title is never added as a child, and MeasureHeight and Layout reserve no space for
    /// it.
    /// </summary>
    public InfoCard(string title, string body)
    {
        CornerRadius = 8;
        _title.Text = title;
        _body.Text = body;
        if (title.Length > 0) Children.Add(_title);
        Children.Add(_body);
    }

    protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.Surface;

    /// <summary>
    /// Estimates line count from body length at 0.52 of the font size per character, without
    /// FontScale, then adds 20 for a title and 28 of padding. Example: width 228 and font 11 give
    /// textWidth 200 and 34 characters per line; a 100-character body needs 3 lines of 16.5 at
    /// FontScale 1, so 77.5, or 97.5 with a title.
    /// </summary>
    public float MeasureHeight(float width)
    {
        float textWidth = Math.Max(1, width - 28);
        int charsPerLine = Math.Max(1, (int)(textWidth / (_body.FontSize * 0.52f)));
        int lines = Math.Max(1, (int)Math.Ceiling(_body.Text.Length / (double)charsPerLine));
        float lineHeight = _body.FontSize * Theme.Current.Typography.FontScale * _body.LineSpacing;
        return (_title.Text.Length > 0 ? 20 : 0) + lines * lineHeight + 28;
    }

    public override void Layout()
    {
        var theme = Theme.Current;
        _title.Color = theme.Color.Text;
        _body.Color = theme.Color.TextMuted;
        float x = Bounds.Left + 14, y = Bounds.Top + 14;
        float width = Math.Max(0, Bounds.Width - 28);
        if (_title.Text.Length > 0)
        {
            _title.ArrangeExact(SKRect.Create(x, y, width, 16));
            y += 20;
        }
        // The body fills whatever height remains above a 14-pixel bottom padding, so a card
        // shorter than MeasureHeight clips it.
        _body.ArrangeExact(SKRect.Create(x, y, width, Math.Max(0, Bounds.Bottom - y - 14)));
        base.Layout();
    }
}
