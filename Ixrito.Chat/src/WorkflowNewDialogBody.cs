using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// The "Create new workflow" dialog body: a name field, then two choices as RADIO CARDS — a blank canvas, or a
/// COPY of the built-in sample. Once a name is typed, the path it will get (<see cref="PathFor(string)"/>) is SHOWN
/// under the field. The host reads <see cref="Choice"/> and does the creating.
/// </summary>
public sealed class WorkflowNewDialogBody : Panel, IDialogContent
{
    private readonly TextBox _name = new() { Placeholder = "Name" };
    private readonly Label _path = new() { FontSize = 10.5f };
    private readonly RadioButton _blank = new() { Text = "Blank", IsChecked = true };
    private readonly RadioButton _fromSample = new() { Text = "From sample — Triage a bug report" };
    private readonly TextBlock _blankHint = new() { FontSize = 10.5f };
    private readonly TextBlock _sampleHint = new() { FontSize = 10.5f };
    private readonly Card _blankCard = new() { Padding = 10f, BorderWidth = 1 };
    private readonly Card _sampleCard = new() { Padding = 10f, BorderWidth = 1 };

    /// <summary>The library path for a display name. Anything but letters, digits and spaces is DROPPED (not
    /// dashed: "Triage: Bug/Report" is one name, not three), then each space-separated word is capitalized and
    /// the words are joined. An empty result becomes "Untitled".</summary>
    public static string PathFor(string name)
    {
        // Only letters, digits and spaces survive. For example, "triage: bug/report" becomes
        // "triage bugreport", which becomes "TriageBugreport".
        var clean = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
        var pascal = string.Concat(clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        // A name with no letters or digits, such as "!!!", maps to Untitled.
        return $"Workflows/{(pascal.Length == 0 ? "Untitled" : pascal)}.workflow.json";
    }

    public WorkflowNewDialogBody()
    {
        _path.Color = Theme.Current.Color.StatusPass; // quiet positive: "will be created" is good news
        _blankHint.Color = Theme.Current.Color.TextMuted;
        _sampleHint.Color = Theme.Current.Color.TextMuted;
        _blankHint.Text = "An empty canvas — right-click to add the first step.";
        _sampleHint.Text = "A COPY of the built-in sample (9 steps · condition, fan-out, approval). Your document from the first save — the sample itself never opens.";
        foreach (UiElement child in new UiElement[] { _blankCard, _sampleCard, _name, _path, _blank, _blankHint, _fromSample, _sampleHint })
            Children.Add(child);
        _name.TextChanged += _ =>
        {
            // The preview uses the trimmed name, so a name of only spaces shows no path. This
            // matches the trimmed name that Choice returns.
            var clean = _name.Text.Trim();
            _path.Text = clean.Length == 0 ? "" : $"{PathFor(clean)} will be created";
            Layout(); // the preview row joins/leaves the stack the moment there is a name to show
        };
        // Both radios share one group, so checking one unchecks the other. Checked then repaints
        // both card borders.
        var exclusive = new RadioGroup();
        _blank.Group = exclusive;
        _fromSample.Group = exclusive;
        // The checked card wears the accent border.
        _blank.Checked += PaintCards;
        _fromSample.Checked += PaintCards;
        // The cards are painted once up front so the initial Blank selection shows its accent
        // border before any click.
        PaintCards();
    }

    private void PaintCards()
    {
        var t = Theme.Current;
        _blankCard.BorderColor = _blank.IsChecked ? t.Color.Accent : t.Color.Border;
        _sampleCard.BorderColor = _fromSample.IsChecked ? t.Color.Accent : t.Color.Border;
    }

    // The host reads this after the dialog answers OK.
    public WorkflowNewChoice Choice => new(_name.Text.Trim(), _fromSample.IsChecked);

    public TextBox NameFieldForTest => _name;
    public RadioButton FromSampleForTest => _fromSample;
    public RadioButton BlankForTest => _blank;
    public string PathTextForTest => _path.Text;
    public SKRect BlankCardBoundsForTest => _blankCard.Bounds;
    public SKRect SampleCardBoundsForTest => _sampleCard.Bounds;
    public SKRect SampleHintBoundsForTest => _sampleHint.Bounds;

    // The hints wrap to the card width, so their heights are a FUNCTION of the bounds passed and are measured
    // on every Layout pass. NOT cached: caching "the previous measure" would lag a width change by one pass.
    private float MeasureHint(TextBlock hint, float left, float width)
    {
        // The hint gets a throwaway height of 1 and lays itself out. The height read back is the
        // wrapped text height at this width, and the real bounds are set afterwards. The width is
        // at least 1 so a zero-width dialog still measures.
        hint.Bounds = SKRect.Create(left, 0, Math.Max(1, width), 1);
        hint.Layout();
        return hint.Bounds.Height;
    }

    public override void Layout()
    {
        var innerLeft = Bounds.Left + 2;
        var innerWidth = Math.Max(0, Bounds.Width - 2 * 2);
        var y = Bounds.Top;
        _name.Bounds = SKRect.Create(innerLeft, y, innerWidth, 30);
        y += 30 + 4;
        _path.Bounds = _path.Text.Length == 0 ? SKRect.Empty : SKRect.Create(innerLeft, y, innerWidth, 16);
        // The path row takes 16 of height plus a 6 gap only while it has text, which is also what
        // PreferredHeight grows by.
        y += _path.Text.Length == 0 ? 0 : 22;
        // Radio cards: the radio then a wrapping hint inside the card, sizes measured up front so the column stacks
        // gap-to-gap with no overlap.
        var radioLeft = innerLeft + 10 + 22;
        var radioWidth = innerWidth - 10 * 2 - 22;
        var blankHintHeight = MeasureHint(_blankHint, radioLeft, radioWidth);
        // The card height is 10 padding, the 20 radio row, the hint, and 10 padding, with a floor
        // of 56. The sample card below uses a floor of 72.
        var blankCardHeight = Math.Max(56, 10 + 20 + blankHintHeight + 10);
        _blankCard.Bounds = SKRect.Create(innerLeft, y, innerWidth, blankCardHeight);
        _blank.Bounds = SKRect.Create(innerLeft + 10, y + 10, innerWidth - 10 * 2, 20);
        _blankHint.Bounds = SKRect.Create(radioLeft, y + 10 + 20, radioWidth, Math.Max(18, blankHintHeight));
        // The cards are stacked with a 10 gap between them.
        y += blankCardHeight + 10;
        var sampleHintHeight = MeasureHint(_sampleHint, radioLeft, radioWidth);
        var sampleCardHeight = Math.Max(72, 10 + 20 + sampleHintHeight + 10);
        _sampleCard.Bounds = SKRect.Create(innerLeft, y, innerWidth, sampleCardHeight);
        _fromSample.Bounds = SKRect.Create(innerLeft + 10, y + 10, innerWidth - 10 * 2, 20);
        _sampleHint.Bounds = SKRect.Create(radioLeft, y + 10 + 20, radioWidth, Math.Max(32, sampleHintHeight));
        base.Layout();
    }

    // A fixed height, taller by the path preview row once a name is typed.
    public float PreferredHeight => _path.Text.Length == 0 ? 172 : 194;
}
