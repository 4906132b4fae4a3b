namespace Ixrito.Markup;

/// <summary>The rail header — content and actions.</summary>
public sealed class ShellHeader
{
    public string Title { get; set; } = "";

    /// <summary>
    /// Left out of the written file when empty, and read back as an empty list when absent.
    /// </summary>
    public List<string> Badges { get; set; } = [];

    public List<ShellAction> Actions { get; set; } = [];
}

/// <summary>One act a shell names. Plain data, flat — the host resolves the target.</summary>
public sealed class ShellAction
{
    public string Glyph { get; set; } = "";

    public string Label { get; set; } = "";

    public string Action { get; set; } = "";
}

/// <summary>The rail's persistent lists.</summary>
/// <remarks>
/// <see cref="Lead"/> holds the keyed acts that lead the rail, <see cref="Sections"/> is the app's
/// own list, <see cref="Bottom"/> the pinned band, and <see cref="Contexts"/> holds per-entity
/// section lists.
/// </remarks>
public sealed class ShellRail
{
    public List<ShellAction> Lead { get; set; } = [];

    public List<ShellSection> Sections { get; set; } = [];

    public List<ShellSection> Bottom { get; set; } = [];

    /// <summary>
    /// Keyed by entity name; the key comparison is the dictionary's default, so it is
    /// case-sensitive, unlike the entity lookups in ShellRules.
    /// </summary>
    public Dictionary<string, List<ShellSection>> Contexts { get; set; } = [];
}

/// <summary>One line of a rail list.</summary>
/// <remarks>
/// A section has a glyph, a text and a <see cref="Target"/>, and is named by its <see cref="Id"/>.
/// A section with an <see cref="Include">include</see> instead delegates to a module and carries
/// nothing of its own.
/// </remarks>
public sealed class ShellSection
{
    public string? Group { get; set; }

    /// <summary>
    /// Empty means unassigned; ShellJson.EnsureIds replaces an empty id with a 32-character hex
    /// guid.
    /// </summary>
    public string Id { get; set; } = "";

    public string Glyph { get; set; } = "";

    public string Text { get; set; } = "";

    public ShellTarget? Target { get; set; }

    public string? Nav { get; set; }

    /// <summary>
    /// When set, the section must carry no glyph, text or target, or Validate reports an include
    /// problem.
    /// </summary>
    public string? Include { get; set; }
}

/// <summary>Where a section opens.</summary>
/// <remarks>
/// <see cref="Entity"/>, <see cref="Form"/>, <see cref="Section"/> and <see cref="Url"/> are one
/// choice: a target names exactly one of them. <see cref="Intent"/> only applies with an entity.
/// </remarks>
public sealed class ShellTarget
{
    public string? Entity { get; set; }

    /// <summary>
    /// Valid only beside an Entity and only as a value EntityRouteRules.TryParse accepts; otherwise
    /// ShapeProblem rejects the target.
    /// </summary>
    public string? Intent { get; set; }

    public string? Form { get; set; }

    public string? Section { get; set; }

    /// <summary>
    /// Must parse as an absolute URI; a relative path is a shape problem.
    /// </summary>
    public string? Url { get; set; }
}

/// <summary>The body's resting point.</summary>
public sealed class ShellBody
{
    public ShellTarget? Default { get; set; }
}

/// <summary>The rail's standing lines.</summary>
public sealed class ShellFooter
{
    public List<string> Items { get; set; } = [];
}
