using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Ixrito.Markup;

/// <summary>
/// The components Mono <b>ships</b> — a system's purpose-built pieces, embedded as ordinary component documents (<c>Ixrito.Markup.Components.&lt;name&gt;.component.json</c>) and loaded through <see cref="FormJson.Deserialize"/>, never code.
/// </summary>
public static class ComponentLibrary
{
    /// <summary>
    /// Resource names are the root namespace plus the folder, so an embedded file name becomes
    /// "Ixrito.Markup.Components.&lt;stem&gt;.component.json".
    /// </summary>
    private const string Prefix = "Ixrito.Markup.Components.";

    /// <summary>
    /// Keyed by stem, never by markup name; Category resolves either spelling to the stem first.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["record-header"]   = "Bands",
        ["record-footer"]   = "Bands",
        ["view-header"]     = "Bands",
        ["explorer-pane"]   = "Panes",
        ["property-pane"]   = "Panes",
    };

    /// <summary>Shipped component names (file stems), in ordinal order.</summary>
    public static IReadOnlyList<string> Names { get; } =
        typeof(ComponentLibrary).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(ComponentNames.Suffix, StringComparison.Ordinal))
            .Select(n => n[Prefix.Length..^ComponentNames.Suffix.Length])
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>Shipped component names as markup type names — what <see cref="ComponentNames.For"/> gives back.</summary>
    public static IReadOnlyList<string> MarkupNames { get; } = Names.Select(ComponentNames.For).ToList();

    /// <summary>Whether <paramref name="name"/> (stem or markup name) is one Mono ships.</summary>
    public static bool IsSystem(string? name) =>
        name is not null && (Names.Contains(name, StringComparer.OrdinalIgnoreCase)
            || MarkupNames.Contains(ComponentNames.For(name), StringComparer.OrdinalIgnoreCase));

    /// <summary>The palette category, or <c>null</c> when none is declared.</summary>
    public static string? Category(string name) => Categories.GetValueOrDefault(ComponentIdOf(name) ?? "");

    /// <summary>The shipped component's raw JSON (kept loose so a client reads one without taking a dependency on Mono's types).</summary>
    public static string? Json(string component)
    {
        // Either spelling is accepted; a name no shipped stem matches returns null instead of
        // throwing.
        ArgumentException.ThrowIfNullOrEmpty(component);
        var id = ComponentIdOf(component);
        if (id is null) return null;
        // The resource name is rebuilt from the matched stem, so the name the caller supplied
        // never reaches the stream lookup directly.
        using var stream = typeof(ComponentLibrary).Assembly.GetManifestResourceStream($"{Prefix}{id}.component.json");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The shipped component as a <see cref="FormDocument"/>.</summary>
    public static FormDocument Load(string component) =>
        FormJson.Deserialize(Json(component)
            ?? throw new InvalidOperationException($"Mono ships no system component '{component}' — shipped: {string.Join(", ", Names)}"));

    /// <summary>Resolves either spelling — the stem (<c>record-header</c>) or the markup name (<c>RecordHeader</c>).</summary>
    private static string? ComponentIdOf(string? name) => Names.FirstOrDefault(id =>
        string.Equals(id, name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(ComponentNames.For(id), ComponentNames.For(name!), StringComparison.OrdinalIgnoreCase));
}
