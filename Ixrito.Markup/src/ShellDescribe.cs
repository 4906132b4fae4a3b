/*
 * Flattens a ShellDocument into a ShellDescription: title, rail and bottom entries, context rails,
 * footer items, badges, header and lead actions, and the default section. Rail and bottom sections
 * that carry an Include are dropped.
 */
namespace Ixrito.Markup;

public static class ShellDescribe
{
    public static ShellDescription From(ShellDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // An empty header title falls back to the app name, but a title of only spaces is kept as
        // it is.
        var title = document.Header.Title.Length > 0 ? document.Header.Title : document.App;
        var rail = document.Rail.Sections
            .Where(s => string.IsNullOrWhiteSpace(s.Include))
            .Select(Entry).ToList();
        var bottom = document.Rail.Bottom
            .Where(s => string.IsNullOrWhiteSpace(s.Include))
            .Select(Entry).ToList();
        // Context names are looked up case-insensitively, and context entries are not filtered by
        // Include the way rail and bottom sections are.
        var description = new ShellDescription(
            title,
            rail,
            bottom,
            [.. document.Footer.Items])
        {
            Contexts = document.Rail.Contexts.ToDictionary(
                pair => pair.Key,
                IReadOnlyList<ShellRailEntry> (pair) => [.. pair.Value.Select(Entry)],
                StringComparer.OrdinalIgnoreCase),
            Badges = [.. document.Header.Badges],
            Actions = [
                ..document.Header.Actions
                    .Where(a => !string.IsNullOrEmpty(a.Action))
                    .Select(a => new ShellHeaderAction(a.Action!, a.Label, a.Glyph))
            ],
            Default = document.Body.Default?.Section,
            Lead = [
                ..document.Rail.Lead
                    .Where(a => !string.IsNullOrEmpty(a.Action))
                    .Select(a => new ShellHeaderAction(a.Action!, a.Label, a.Glyph))
            ]
        };
        return description;
    }

    internal static ShellRailEntry Entry(ShellSection section)
    {
        var target = section.Target?.Section;
        // The key is the target section when that is non-empty, otherwise the display text; a
        // section with text Home and no target gets key Home.
        var key = target is { Length: > 0 } ? target : section.Text;
        return new ShellRailEntry(key, section.Glyph, section.Text, section.Nav)
        {
            Group = section.Group ?? ""
        };
    }
}
