using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Settings;

/// <summary>
/// Every contributor's settings in one schema, grouped into categories for the Settings
/// surface's tree. Categories keep the order in which they first appear; a category's
/// settings are ordered by id.
/// </summary>
public sealed class SettingsCatalog
{
    private SettingsCatalog(SettingsSchema schema, IReadOnlyList<SettingsCategory> categories,
        Func<SettingDefinition, UiElement>? editor)
    {
        Schema = schema;
        Categories = categories;
        Editor = editor;
    }

    /// <summary>The schema every contributor registered into.</summary>
    public SettingsSchema Schema { get; }

    /// <summary>The categories, each with the modules that contributed to it and its settings.</summary>
    public IReadOnlyList<SettingsCategory> Categories { get; }

    /// <summary>The editor the host supplies for kinds the rows do not draw themselves (Color, FontSpec); null when none.</summary>
    public Func<SettingDefinition, UiElement>? Editor { get; }

    /// <summary>Runs every contributor into one schema and groups the result by category.</summary>
    public static SettingsCatalog From(IEnumerable<ISettingsContributor> contributors,
        Func<SettingDefinition, UiElement>? editor = null)
    {
        ArgumentNullException.ThrowIfNull(contributors);
        var schema = new SettingsSchema();
        var moduleOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var contributor in contributors)
        {
            int before = schema.All.Count;
            contributor.Contribute(schema);
            foreach (var definition in schema.All.Skip(before))
                moduleOf[definition.Id] = contributor.Module;
        }
        var categories = schema.All
            .GroupBy(d => d.Category, StringComparer.Ordinal)
            .Select(g => new SettingsCategory(
                g.Key,
                [.. g.Select(d => moduleOf.GetValueOrDefault(d.Id, "")).Where(m => m.Length > 0).Distinct()],
                [.. g.OrderBy(d => d.Id, StringComparer.Ordinal)]))
            .ToList();
        return new SettingsCatalog(schema, categories, editor);
    }

    /// <summary>
    /// The categories that match <paramref name="query"/> (ignoring case): by their name or a
    /// module's, with all their settings, else by the settings whose id, label or description
    /// holds it, with only those. A blank query gives every category.
    /// </summary>
    public IReadOnlyList<SettingsCategory> Search(string query)
    {
        query = query?.Trim() ?? "";
        if (query.Length == 0) return Categories;
        bool Has(string text) => text.Contains(query, StringComparison.OrdinalIgnoreCase);
        var found = new List<SettingsCategory>();
        foreach (var category in Categories)
        {
            if (Has(category.Name) || category.Modules.Any(Has))
            {
                found.Add(category);
                continue;
            }
            var settings = category.Settings.Where(d => Has(d.Id) || Has(d.Label) || Has(d.Description)).ToList();
            if (settings.Count > 0) found.Add(category with { Settings = settings });
        }
        return found;
    }
}
