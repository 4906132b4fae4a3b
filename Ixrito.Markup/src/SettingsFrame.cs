using Ixrito.Reveal;

namespace Ixrito.Markup;

/// <summary>
/// Settings page frame via <see cref="PatternFrameV2"/>, built from the
/// <c>settings</c> pattern with category, search and editor slots.
/// </summary>
public sealed class SettingsFrame
{
    private readonly PatternFrameV2 _frame;

    private SettingsFrame(PatternFrameV2 frame) => _frame = frame;

    /// <summary>
    /// Build the settings frame. <paramref name="categories"/> is an
    /// inline category-rail element prepared by the caller;
    /// <paramref name="search"/> is optional.
    /// </summary>
    public static SettingsFrame Build(
        UiElement categories,
        UiElement? search = null,
        ControlRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(categories);
        // The settings pattern is expected to define categories, search and editors slots. Any
        // slot it lacks is skipped silently here rather than treated as an error.
        var frame = PatternFrameV2.Build(
            PatternLibrary.LoadPattern("settings"),
            registry);
        var settings = new SettingsFrame(frame);
        var categorySlot = frame.Slot("categories");
        if (categorySlot is not null) categorySlot.Content = categories;
        // When no search element is passed, whatever the pattern already holds in its search slot
        // is left untouched.
        if (search is not null)
        {
            var searchSlot = frame.Slot("search");
            if (searchSlot is not null) searchSlot.Content = search;
        }
        return settings;
    }

    public Grid Root => _frame.Root;
    public PatternFrameV2 Frame => _frame;
    public string Pattern => _frame.Pattern.Id;
    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>Fill the active category's editor group.</summary>
    public void ShowCategory(UiElement editors)
    {
        ArgumentNullException.ThrowIfNull(editors);
        // Each call replaces the previous editor group, so only one category's editors are ever
        // shown at a time.
        var slot = _frame.Slot("editors");
        if (slot is not null) slot.Content = editors;
    }

    public UiElement? Editors => _frame.Slot("editors")?.Content;
    public UiElement? Categories => _frame.Slot("categories")?.Content;
    public UiElement? Search => _frame.Slot("search")?.Content;
}
