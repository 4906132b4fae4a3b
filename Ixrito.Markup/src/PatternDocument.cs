namespace Ixrito.Markup;

/// <summary>
/// A V2 pattern (<c>.pattern.json</c>): a grid of tracks and the named regions placed on it — slots
/// a screen fills, components the library inflates, and code mounts the host builds.
/// </summary>
public sealed class PatternDocument
{
    /// <summary>The pattern's name.</summary>
    public string Id { get; set; } = "";

    /// <summary>The pattern this one was derived from; null, empty or <c>blank</c> for none.</summary>
    public string? DerivedFrom { get; set; }

    /// <summary>What the pattern frames: a form, a view or a dialog.</summary>
    public PatternKind Kind { get; set; }

    /// <summary>The grid the regions are placed on.</summary>
    public PatternGrid Grid { get; set; } = new();

    /// <summary>The regions, in declared order.</summary>
    public List<PatternRegion> Regions { get; set; } = [];

    /// <summary>The region named <paramref name="name"/> (ordinal), or null.</summary>
    public PatternRegion? Region(string name) =>
        Regions.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.Ordinal));
}

/// <summary>A pattern's grid: its track sizes as markup text (<c>"*"</c>, <c>"2*"</c>, <c>"auto"</c>,
/// <c>"240"</c>), the gap between tracks, and the fixed columns each named breakpoint keeps.</summary>
public sealed class PatternGrid
{
    public List<string> Rows { get; set; } = [];

    public List<string> Columns { get; set; } = [];

    /// <summary>The spacing between rows and between columns.</summary>
    public float Gap { get; set; }

    /// <summary>Breakpoint name (<c>desktop</c>, <c>tablet</c>, <c>phone</c>, …) → fixed columns kept.</summary>
    public Dictionary<string, int> Breakpoints { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One named region of a pattern: where it sits on the grid and what fills it.</summary>
public sealed class PatternRegion
{
    public string Name { get; set; } = "";

    public PatternRegionKind Kind { get; set; }

    /// <summary>A component region's component (stem or markup name).</summary>
    public string? Component { get; set; }

    /// <summary>A code region's mount name (<see cref="PatternMounts"/>).</summary>
    public string? Mount { get; set; }

    public int Row { get; set; }

    public int Column { get; set; }

    /// <summary>Rows taken; zero or less counts as one.</summary>
    public int RowSpan { get; set; } = 1;

    /// <summary>Columns taken; zero or less counts as one.</summary>
    public int ColumnSpan { get; set; } = 1;

    /// <summary>How many fills a slot needs at least; null is no constraint, and 0 lets the
    /// region collapse while nothing fills it.</summary>
    public int? Min { get; set; }

    /// <summary>How many fills a slot takes at most; zero or less is no upper bound.</summary>
    public int Max { get; set; }

    /// <summary>What a slot takes (<see cref="SlotAccepts"/>).</summary>
    public List<string> Accepts { get; set; } = [];

    /// <summary>The region's own input values (input name → text or <c>{token}</c>).</summary>
    public Dictionary<string, string> Inputs { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The region's content scrolls inside a viewport.</summary>
    public bool Scroll { get; set; }

    public float? Padding { get; set; }

    public float? PaddingTop { get; set; }

    public float? PaddingHorizontal { get; set; }

    public float? PaddingBottom { get; set; }

    /// <summary>Whether the region states any padding.</summary>
    public bool HasPadding => Padding is not null || PaddingTop is not null
        || PaddingHorizontal is not null || PaddingBottom is not null;
}

/// <summary>One thing a pattern says that does not hold, with the path it points at.</summary>
public sealed record PatternProblem(string Code, string Where, string Message);
