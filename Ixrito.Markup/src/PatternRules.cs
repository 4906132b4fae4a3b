using System.Linq;

namespace Ixrito.Markup;

public static class PatternRules
{
    /// <summary>How many slot rows a strip takes when nothing says otherwise.</summary>
    public const int SlotRowsByDefault = 1;

    public const string TrackCode = "pattern-track";
    public const string RegionOutsideCode = "pattern-region-outside";
    public const string RegionOverlapCode = "pattern-region-overlap";
    public const string RegionKindCode = "pattern-region-kind";
    public const string StarDroppedCode = "pattern-star-dropped";
    public const string MountUnknownCode = "mount-unknown";
    public const string ComponentUnknownCode = "component-unknown";
    public const string MinCellCode = "pattern-min-cell";
    public const string DerivedMissingCode = "pattern-derived-missing";

    /// <summary>
    /// Everything a pattern says that the XSD cannot. Problems are values, so
    /// the corpus linter names a bad one instead of throwing on the first.
    ///
    /// <para>
    /// <paramref name="componentNames"/> is the names of the components in the
    /// SOLUTION — components are project-level, so the check belongs to the
    /// caller that has all of them and not to the pattern. Null skips the
    /// check, for a pattern opened on its own.
    /// </para>
    /// </summary>
    public static IReadOnlyList<PatternProblem> Structural(PatternDocument document,
                                                           IReadOnlyCollection<string>? componentNames = null,
                                                           IReadOnlyCollection<string>? patternNames = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var problems = new List<PatternProblem>();

        var rows = Tracks(document.Grid.Rows, "grid.rows", problems);
        var columns = Tracks(document.Grid.Columns, "grid.columns", problems);

        // Tracks that failed to parse are not counted here, so a grid whose only row is unreadable
        // reports both the parse error and this one.
        if (rows.Count == 0)
            problems.Add(new PatternProblem(TrackCode, "grid.rows", "a pattern has at least one row"));

        if (columns.Count == 0)
            problems.Add(new PatternProblem(TrackCode, "grid.columns", "a pattern has at least one column"));

        // Breakpoints count FIXED columns; the * remainder is never dropped.
        var fixedColumns = columns.Count(static t => t.Type != GridUnitType.Star);
        var formColumns = columns.Count - fixedColumns;
        // A breakpoint may keep at most the fixed columns; a grid of only * columns has no fixed
        // ones, so the * count becomes the limit instead. With 3 fixed and 1 star, allowed is 3;
        // with 0 fixed and 2 star, it is 2.
        var allowed = fixedColumns > 0 ? fixedColumns : formColumns;

        foreach (var (name, count) in document.Grid.Breakpoints)
        {
            if (count < 0)
                problems.Add(new PatternProblem(StarDroppedCode, "grid.breakpoints." + name,
                                                count + " is not a column count"));
            else if (count > allowed)
                problems.Add(new PatternProblem(StarDroppedCode, "grid.breakpoints." + name,
                    "keeps " + count + " fixed columns; the grid has " + fixedColumns + ". "
                  + "Breakpoints count FIXED columns — the * remainder is never dropped."));
        }

        // Maps each claimed cell to the name of the region that claimed it first, used to name it
        // in overlap problems.
        var occupied = new Dictionary<(int Row, int Column), string>();
        for (var i = 0; i < document.Regions.Count; i++)
        {
            var region = document.Regions[i];
            // Unnamed regions are located by index alone.
            var where = "regions[" + i + "]" + (region.Name.Length > 0 ? " '" + region.Name + "'" : "");

            if (region.Name.Length == 0)
                problems.Add(new PatternProblem(RegionKindCode, where,
                    "a region has no name — the form's regionInputs and the frame's "
                  + "Mount() address it by name"));

            // A span of zero or less counts as one cell, so an unset span still occupies its own
            // cell and is bounds-checked.
            var rowSpan = Math.Max(1, region.RowSpan);
            var columnSpan = Math.Max(1, region.ColumnSpan);

            if (region.Row < 0 || region.Column < 0
                || region.Row + rowSpan > rows.Count
                || region.Column + columnSpan > columns.Count)
            {
                problems.Add(new PatternProblem(RegionOutsideCode, where,
                    "sits at row " + region.Row + "+" + rowSpan + ", column " + region.Column + "+" + columnSpan
                  + ", outside a " + rows.Count + "×" + columns.Count + " grid"));
                // An outside region is not marked in the occupancy map, so it causes no overlap
                // reports of its own.
                continue;
            }

            for (var row = region.Row; row < region.Row + rowSpan; row++)
                for (var column = region.Column; column < region.Column + columnSpan; column++)
                    if (!occupied.TryAdd((row, column), region.Name))
                        problems.Add(new PatternProblem(RegionOverlapCode, where,
                            "shares cell " + row + "," + column + " with '" + occupied[(row, column)] + "' — "
                          + "two regions in one cell draw over each other"));

            // What a region may say is fixed by what it is. A code region does
            // not name a mount it does not mount; a slot does not name a
            // component, which is what makes it a slot.
            switch (region.Kind)
            {
                case PatternRegionKind.Slot:
                    // A max of zero or less means no upper limit, so min is only compared when max
                    // is positive.
                    if (region.Max > 0 && region.Min > region.Max)
                        problems.Add(new PatternProblem(MinCellCode, where,
                            "min " + region.Min + " is more than max " + region.Max));

                    if (region.Min is < 0)
                        problems.Add(new PatternProblem(MinCellCode, where,
                            "min " + region.Min + " is not a count"));

                    if (region.Accepts.Count == 0)
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "a slot says what it accepts — a slot accepting nothing takes nothing"));

                    if (!string.IsNullOrEmpty(region.Component))
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "is a slot and names component '" + region.Component + "'"));

                    if (!string.IsNullOrEmpty(region.Mount))
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "is a slot and names mount '" + region.Mount + "'"));
                    break;

                case PatternRegionKind.Component:
                    if (string.IsNullOrWhiteSpace(region.Component))
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "is a component region and names no component"));
                    else if (componentNames is not null
                        && !componentNames.Contains(region.Component, StringComparer.OrdinalIgnoreCase))
                        problems.Add(new PatternProblem(ComponentUnknownCode, where,
                            "names component '" + region.Component + "', which is not a component in this solution"));

                    if (!string.IsNullOrEmpty(region.Mount))
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "is a component region and names mount '" + region.Mount + "'"));
                    break;

                case PatternRegionKind.Code:
                    // The mount is checked by PatternMounts, which returns the problem text or
                    // null.
                    var mount = PatternMounts.Problem(region.Mount);
                    if (mount is not null)
                        problems.Add(new PatternProblem(MountUnknownCode, where, mount));

                    if (!string.IsNullOrEmpty(region.Component))
                        problems.Add(new PatternProblem(RegionKindCode, where,
                            "is a code region and names component '" + region.Component + "'"));
                    break;
            }
        }

        var from = document.DerivedFrom;
        // An empty derivedFrom and "blank" in any case name no pattern to look up; the check also
        // runs only when the caller passes the pattern names.
        if (from is not null && from.Length > 0
            && !string.Equals(from, "blank", StringComparison.OrdinalIgnoreCase)
            && patternNames is not null
            && !patternNames.Contains(from, StringComparer.OrdinalIgnoreCase))
            problems.Add(new PatternProblem(DerivedMissingCode, "derivedFrom",
                "derives from '" + from + "', which is not a pattern here"));

        // An empty list means no problems were found.
        return problems;
    }

    /// <summary>
    /// The columns a pattern actually has at a breakpoint: every * column, and
    /// as many fixed columns as the breakpoint keeps.
    /// </summary>
    public static IReadOnlyList<GridLength> ColumnsAt(PatternDocument document, string? breakpoint)
    {
        ArgumentNullException.ThrowIfNull(document);
        var all = Tracks(document.Grid.Columns, "grid.columns", null);

        // An unknown or null breakpoint name falls back to every column rather than failing.
        if (breakpoint is null || !document.Grid.Breakpoints.TryGetValue(breakpoint, out var keep))
            return all;

        var kept = new List<GridLength>();
        var fixedSeen = 0;
        foreach (var track in all)
        {
            if (track.Type == GridUnitType.Star)
                kept.Add(track);
            else if (fixedSeen++ < keep)
                kept.Add(track);
        }
        return kept;
    }

    /// <summary>The rows a pattern has, ignoring breakpoints — a breakpoint drops
    /// columns, never rows.</summary>
    public static IReadOnlyList<GridLength> Rows(PatternDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Tracks(document.Grid.Rows, "grid.rows", null);
    }

    /// <summary>Every column the pattern declares, ignoring breakpoints.</summary>
    public static IReadOnlyList<GridLength> Columns(PatternDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Tracks(document.Grid.Columns, "grid.columns", null);
    }

    /// <summary>
    /// The columns a FORM's slots fit into: the ones that are not * columns. A
    /// pattern with none is one form column — every form page has one, and
    /// shouldn't have to say.
    /// </summary>
    public static IReadOnlyList<GridLength> SlotColumns(PatternDocument document)
    {
        var stretch = Columns(document).Where(static t => t.Type != GridUnitType.Star).ToList();
        // When every column is *, the form still gets one 1* column, so callers never see an empty
        // list.
        return stretch.Count > 0 ? stretch : [GridLength.Star(1)];
    }

    /// <summary>
    /// The slot a form goes into: the slot its layout names, or the pattern's
    /// first slot when the layout names none.
    /// </summary>
    public static PatternRegion? SlotFor(PatternDocument document, FormLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(document);
        var slots = document.Regions.Where(static r => r.Kind == PatternRegionKind.Slot).ToList();
        var named = layout?.Slot;
        // A named slot that is not found gives null rather than falling back to the first slot;
        // only a missing or empty name takes the first.
        return named is { Length: > 0 }
            ? slots.FirstOrDefault(r => string.Equals(r.Name, named, StringComparison.Ordinal))
            : slots.FirstOrDefault();
    }

    private static List<GridLength> Tracks(List<string> texts, string where,
                                           List<PatternProblem>? problems)
    {
        var result = new List<GridLength>();
        for (var i = 0; i < texts.Count; i++)
        {
            try
            {
                result.Add(PropertyValues.ParseGridLength(texts[i]));
            }
            catch (MarkupException ex)
            {
                // With a sink, a bad track is reported and left out, so Structural measures
                // regions against only the tracks that parsed.
                problems?.Add(new PatternProblem(TrackCode, where + "[" + i + "]", ex.Message));

                // Without a sink, a bad track is still a bad track — the thing
                // being laid out has to get a grid, not null.
                if (problems is null)
                    result.Add(GridLength.Star(1));
            }
        }
        return result;
    }
}
