using System;
using System.IO;

namespace Ixrito.Markup;

/// <summary>
/// A component's name is its file's stem up to <c>.component</c> (<c>stock-form.component.json</c> is
/// <c>stock-form</c>); its markup name is that, PascalCased. One function, so the loader and anything
/// else never disagree about which file a name points at.
/// </summary>
public static class ComponentNames
{
    /// <summary>What distinguishes a component document from any other document Mono's JSON loader reads.</summary>
    public const string Suffix = ".component.json";

    /// <summary>Whether <paramref name="path"/> names a component document, by file name case-insensitively.</summary>
    public static bool IsComponentFile(string path) =>
        !string.IsNullOrEmpty(path) && Path.GetFileName(path).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    public static string For(string pathOrStem)
    {
        ArgumentNullException.ThrowIfNull(pathOrStem);
        var name = Path.GetFileName(pathOrStem);
        // Matches the first ".component", case-insensitively: "stock-form.component.json" gives
        // "stock-form". A name that starts with it, or does not contain it, is kept whole.
        var dot = name.IndexOf(".component", StringComparison.OrdinalIgnoreCase);
        if (dot > 0) name = name[..dot];
        return Identifiers.Pascal(name);
    }
}
