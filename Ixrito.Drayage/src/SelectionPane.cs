using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// What the reader picked on the map: the title of the thing, a one-word kind,
/// and a key-value read of whatever the source knows about it. Nothing here
/// runs a query; it lays out what it's given.
/// </summary>
public sealed class SelectionPane : Panel
{
    public const string Empty = "Click a pin, a postal code or a building to read it here.";

    /// <summary>How far in the pane sits from its own edges.</summary>
    private const float Pad = 12f;
    private const float TitleHeight = 22f;
    private const float KindHeight = 16f;
    private const float Gap = 8f;
    private const float ButtonHeight = 28f;

    private Action? _onAction;

    private readonly TextBlock _title = new()
    {
        FontSize = 14,
        Bold = true,
    };

    private readonly TextBlock _kind = new()
    {
        FontSize = 11.5f,
    };

    private readonly TextBlock _empty = new()
    {
        FontSize = 12,
        Text = Empty,
    };

    private readonly Button _action = new()
    {
        Text = "",
        Variant = ButtonVariant.Neutral,
        FontSize = 12,
        IsVisible = false,
    };

    /// <summary>Facts about the selection, in arrival order.</summary>
    public FactsGrid Facts { get; } = new() { LabelWidth = 96f };

    /// <summary>What is selected, or null when nothing is.</summary>
    public MapFeatureRef? Selected { get; private set; }

    /// <summary>What the pane says at the top — empty when nothing is selected.</summary>
    public string Title => _title.Text;

    /// <summary>The text of the button a client set, or empty when none is shown.</summary>
    public string ActionText => _action.IsVisible ? _action.Text : "";

    /// <summary>The button a client set, for rearrangement by a wrapper pane.</summary>
    public Button ActionButton => _action;

    public SelectionPane()
    {
        // The handler is read at click time, so SetAction can swap it without rewiring the event.
        _action.Clicked += () => _onAction?.Invoke();

        var children = new UiElement[] { _title, _kind, _empty, Facts, _action };

        foreach (var child in children)
        {
            Children.Add(child);
        }

        // Starts empty: the hint text shows, the title, kind and facts are hidden, and no button
        // is set.
        Show(null, "", "", Array.Empty<(string Name, string Value)>());
    }

    /// <summary>
    /// Put a selection in front of the reader, or empty the pane when nothing is
    /// selected.
    /// </summary>
    public void Show(MapFeatureRef? selected, string title, string kind, IReadOnlyList<(string Name, string Value)> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        Selected = selected;
        _title.Text = title;
        _kind.Text = kind;
        Facts.Show(facts);

        var hasSelection = selected.HasValue;
        _empty.IsVisible = !hasSelection;
        // The title, kind and facts show or hide together, always the opposite of the empty hint.
        _title.IsVisible = _kind.IsVisible = Facts.IsVisible = hasSelection;

        if (!hasSelection)
        {
            // A button belongs to whatever's being asked about; leaving it behind
            // once nothing is selected would hand the reader a button the pane no
            // longer means.
            SetAction(null, null);
        }
    }

    /// <summary>
    /// Tack more facts onto what <see cref="Show"/> already put there, overwriting a
    /// name that's already shown and appending one that isn't.
    /// </summary>
    public void Merge(IReadOnlyList<(string Name, string Value)> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Old facts whose name reappears in the new list are dropped, then the new list is
        // appended, so a replaced fact moves to the end instead of keeping its place.
        var merged = Facts.Facts
            .Where(f => facts.All(n => n.Name != f.Label))
            .Concat(facts)
            .ToList();

        Facts.Show(merged);
    }

    /// <summary>
    /// Put a button under the facts, or take it off. The client that built the
    /// pane says what it's for and what it does.
    /// </summary>
    public void SetAction(string? text, Action? onClick, ButtonVariant variant = ButtonVariant.Neutral)
    {
        _onAction = onClick;
        _action.Text = text ?? "";
        _action.Variant = variant;
        // The button shows only with both a text and a handler; an empty text or a null handler
        // hides it and clears the old handler.
        _action.IsVisible = !string.IsNullOrEmpty(text) && onClick != null;
    }

    public override void Layout()
    {
        var b = Bounds;
        var x = b.Left + Pad;
        var width = Math.Max(0f, b.Width - Pad * 2);
        var y = b.Top + Pad;

        // The empty text shares its top with the title; only one of them is visible at a time, so
        // they never overlap.
        _empty.Arrange(SKRect.Create(x, y, width, 48f));

        _title.Arrange(SKRect.Create(x, y, width, TitleHeight));
        y += TitleHeight;
        _kind.Arrange(SKRect.Create(x, y, width, KindHeight));
        y += KindHeight + Gap;

        // The grid gets its preferred height but never pushes the button below the bottom edge:
        // room is kept for the button and two gaps, and a short pane yields zero rather than a
        // negative height.
        var gridHeight = Math.Min(Facts.PreferredHeight, Math.Max(0f, b.Bottom - y - ButtonHeight - Gap * 2));

        Facts.Arrange(SKRect.Create(x, y, width, gridHeight));
        y += gridHeight + Gap;

        _action.Arrange(SKRect.Create(x, y, 150f, ButtonHeight));

        base.Layout();
    }
}
