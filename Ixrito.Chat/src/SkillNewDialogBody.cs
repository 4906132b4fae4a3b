/*
 * Builds a form panel that collects a skill name and a description and reports whether they can be
 * used. Every edit in either field runs Refresh, which rewrites the preview line from
 * NameValidator's result and the counter from the description length. Layout calls Refresh again
 * so the colors follow the current theme. IsValid repeats the checks on its own rather than
 * reading the labels, so callers can gate on it directly.
 */
using Ixrito;

namespace Ixrito.Chat;

/// <summary>The body of the new-skill dialog: a name field with a live directory preview and a one-line
/// description field, with a counter against the description limit.</summary>
public sealed class SkillNewDialogBody : Panel
{
    private readonly string _root;
    private readonly Label _nameLabel = new Label { Text = "Name — lowercase letters, digits and hyphens · ≤64 · becomes the directory", FontSize = 11.5f };
    private readonly TextBox _name = new TextBox { Placeholder = "release-checklist" };
    private readonly Label _preview = new Label { FontSize = 11.5f };
    private readonly Label _descriptionLabel = new Label { Text = "Description — what the model sees; when should it load this skill?", FontSize = 11.5f };
    private readonly TextArea _description = new TextArea { WordWrap = true, FontSize = 12.5f };
    private readonly Label _counter = new Label { FontSize = 10.5f };

    public SkillNewDialogBody(string root)
    {
        _root = root;
        Children.Add(_nameLabel);
        Children.Add(_name);
        Children.Add(_preview);
        Children.Add(_descriptionLabel);
        Children.Add(_description);
        Children.Add(_counter);
        _name.TextChanged += _ => Refresh();
        _description.TextChanged += _ => Refresh();
        // The first Refresh fills the preview hint and the counter before any typing; without it
        // both labels would start blank.
        Refresh();
    }

    /// <summary>The error for a candidate name, or null when it can be used.</summary>
    public Func<string, string?>? NameValidator { get; set; }

    /// <summary>The typed name, trimmed.</summary>
    public string SkillName => _name.Text.Trim();

    /// <summary>
    /// Returned untrimmed, so the limit in IsValid and the counter both count leading and trailing
    /// whitespace, while IsValid's emptiness check uses the trimmed text.
    /// </summary>
    public string Description => _description.Text;

    /// <summary>The Continue gate — a valid name, a non-empty description, within the limit.</summary>
    public bool IsValid =>
        SkillName.Length > 0 && Description.Trim().Length > 0 && Description.Length <= SkillLimits.MaxDescription
            && NameValidator?.Invoke(SkillName) is null;

    public string PreviewText => _preview.Text;

    private void Refresh()
    {
        var name = SkillName;
        // A blank name skips the validator so the hint shows instead of an error; with no
        // validator set, any non-empty name previews as usable.
        var error = name.Length == 0 ? null : NameValidator?.Invoke(name);
        _preview.Text = name.Length == 0 ? "The name becomes the folder under the skills root." : error ?? "skills/" + name + "/SKILL.md will be created";
        // The color depends only on error, so the empty-name hint also shows in the pass color.
        _preview.Color = error is null ? Theme.Current.Color.StatusPassText : Theme.Current.Color.StatusFail;
        var count = _description.Text.Length;
        _counter.Text = $"{count} / {SkillLimits.MaxDescription}";
        // A description exactly at the limit stays in the disabled color, matching the <= check in
        // IsValid; only one character over turns it to the fail color.
        _counter.Color = count > SkillLimits.MaxDescription ? Theme.Current.Color.StatusFail : Theme.Current.Color.TextDisabled;
    }

    public override void Layout()
    {
        var theme = Theme.Current;
        _nameLabel.Color = theme.Color.TextMuted;
        _descriptionLabel.Color = theme.Color.TextMuted;
        // Colors are read from Theme.Current at call time, so running Refresh on each layout picks
        // up a theme change.
        Refresh();
        var x = Bounds.Left;
        var width = Bounds.Width;
        var y = Bounds.Top;
        _nameLabel.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 16));
        y += 18;
        _name.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 32));
        y += 36;
        _preview.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 16));
        y += 24;
        _descriptionLabel.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 16));
        y += 18;
        _description.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 68));
        y += 72;
        _counter.ArrangeExact(SkiaSharp.SKRect.Create(x, y, width, 14));
        // The height ends at the counter's bottom edge: the offsets 18+36+24+18+72 put the counter
        // at Top+168, so the panel sizes itself to 182 tall.
        SelfSize(SkiaSharp.SKRect.Create(Bounds.Left, Bounds.Top, width, y + 14 - Bounds.Top));
        base.Layout();
    }

    public string Root => _root;

    public TextBox NameForTest => _name;

    public TextArea DescriptionForTest => _description;
}
