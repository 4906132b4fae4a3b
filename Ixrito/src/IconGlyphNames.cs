using System.Collections.Generic;
using System.Linq;

namespace Ixrito;

/// <summary>String <-> glyph lookup. Parses by enum name first, then by Material Symbols name; else None.</summary>
public static class IconGlyphNames
{
    /// <summary>
    /// Case-insensitive throughout. TryAdd keeps the first entry for a key, so the insertion order
    /// below sets the precedence: enum names, then font-table names, then vector-only names.
    /// </summary>
    static Dictionary<string, IconGlyph> Build()
    {
        var dict = new Dictionary<string, IconGlyph>(System.StringComparer.OrdinalIgnoreCase);

        // Enum names first (authored `Glyph="Close"` still wins)… Every declared name, not
        // ToString: names other callers use share their glyph's value, and ToString gives only one.
        foreach (var field in typeof(IconGlyph).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            dict.TryAdd(field.Name, (IconGlyph)field.GetValue(null)!);

        // …then the Material names from both tables.
        foreach (var (glyph, (_, materialName)) in IconFont.Map)
            dict.TryAdd(materialName, glyph);
        foreach (var (glyph, materialName) in IconFont.VectorOnlyNames)
            dict.TryAdd(materialName, glyph);
        return dict;
    }

    public static bool TryParse(string? name, out IconGlyph glyph)
    {
        // Surrounding whitespace is ignored, so " close " parses the same as "close". Null, empty
        // or unknown input yields None and false.
        if (!string.IsNullOrWhiteSpace(name) && ByName.TryGetValue(name.Trim(), out glyph))
            return true;
        glyph = IconGlyph.None;
        return false;
    }

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above MaterialNames and
    /// ShadowedMaterialNames, which read it.
    /// </summary>
    static readonly Dictionary<string, IconGlyph> ByName = Build();

    /// <summary>The Material Symbols name for a glyph, or null when it has none.</summary>
    public static string? MaterialName(IconGlyph glyph) =>
        IconFont.Map.TryGetValue(glyph, out var info) ? info.MaterialName
        : IconFont.VectorOnlyNames.TryGetValue(glyph, out var vector) ? vector
        : null;

    /// <summary>Every Material Symbols name from both tables that parses back to its own glyph, sorted by name.</summary>
    public static IReadOnlyDictionary<string, IconGlyph> MaterialNames { get; } = IconFont.Map
        .Select(kv => (kv.Value.MaterialName, kv.Key))
        .Concat(IconFont.VectorOnlyNames.Select(kv => (kv.Value, kv.Key)))
        .Where(p => ByName.TryGetValue(p.Item1, out var g) && g == p.Item2)
        .OrderBy(p => p.Item1, System.StringComparer.Ordinal).ToDictionary(p => p.Item1, p => p.Item2, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Material names from the font table that parse to a different glyph (shadowed by an enum name), sorted.</summary>
    public static IReadOnlyList<string> ShadowedMaterialNames { get; } = IconFont.Map
        .Select(kv => (kv.Value.MaterialName, kv.Key))
        .Where(p => ByName.TryGetValue(p.Item1, out var g) && g != p.Item2)
        .Select(p => p.Item1)
        .OrderBy(n => n, System.StringComparer.Ordinal).ToList();
}
