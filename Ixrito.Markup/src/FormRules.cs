using System.Linq;
using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// What a <see cref="PatternDocument">pattern</see> has to say about a form document, said purely:
/// it needs the document, not the live tree.
///
/// An unknown slot is reported here rather than passed over, because in a tool the silent branch
/// is an item on somebody's page that never shows up and nothing says why.
///
/// And a child of a slot is checked against what the slot accepts: a slot is the one place a
/// pattern can put per-field content, and what fills it is one kind of thing.
/// </summary>
public static class FormRules
{
    public const string PatternUnknownCode = "pattern-unknown";
    public const string CellOutsideGridCode = "cell-outside-grid";
    public const string CellOccupiedCode = "cell-occupied";
    public const string SlotAcceptsCode = "slot-accepts";
    public const string SlotCountCode = "slot-count";
    public const string BindingCode = "form-binding";
    public const string BindingTypeCode = "form-binding-type";
    public const string RegionInputUnknownCode = "region-input-unknown";

    /// <summary>
    /// A binding that names nothing, names a member the entity does not have, or binds a property
    /// the control's type does not have.
    /// </summary>
    public static IReadOnlyList<FormProblem> Bindings(FormDocument document,
        EntityDocument? entity, ControlRegistry? registry = null)
    {
        // A null document throws. A null entity or registry only skips the check that needs it.
        ArgumentNullException.ThrowIfNull(document);

        var problems = new List<FormProblem>();
        // With no entity this stays null and member names go unchecked. Only empty members and
        // control properties are then reported. Member names match without regard to case.
        var fields = entity?.Attributes.Select(a => a.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var node in Walk(document.Root))
        {
            // Problems are placed by the node's name, or by its type when it has no name.
            var where = node.Name is { Length: > 0 } ? node.Name! : node.Type;
            foreach (var (property, member) in node.Bindings)
            {
                // An empty member is reported once, and the member and property checks are skipped
                // for it.
                if (string.IsNullOrWhiteSpace(member))
                {
                    problems.Add(new(BindingCode, where, $"binds {property} to nothing"));
                    continue;
                }
                if (fields != null && !fields.Contains(member))
                {
                    problems.Add(new(BindingCode, where,
                        $"binds {property} to '{member}', which {entity!.Name} does not have"));
                }
                // With a registry in hand the property is checked against the CLR type the type
                // names.
                var clr = registry?.Resolve(node.Type);
                // The property lookup ignores case and sees only public instance properties. A
                // type the registry cannot resolve is not checked.
                if (clr is not null && clr.GetProperty(property,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.IgnoreCase) is null)
                {
                    problems.Add(new(BindingTypeCode, where,
                        $"binds '{property}', which {node.Type} does not have — the binding is never "
                        + "applied and the field keeps whatever literal is in the document"));
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// A region input with no region behind it, or an input the region does not take.
    /// </summary>
    public static IReadOnlyList<FormProblem> RegionInputs(FormDocument document, PatternDocument? pattern)
    {
        ArgumentNullException.ThrowIfNull(document);

        var form = document.Layout;
        // Without a layout or a pattern there is nothing to compare against, so the result is
        // empty.
        if (form is null || pattern is null) return [];

        var problems = new List<FormProblem>();
        foreach (var (region, bindings) in form.RegionInputs)
        {
            var target = pattern.Region(region);
            if (target is null)
            {
                problems.Add(new(RegionInputUnknownCode, $"layout.regionInputs.{region}",
                    $"names region '{region}', which pattern '{pattern.Id}' does not have"));
                // The input checks are skipped for a missing region, so that one bad name gives
                // one problem rather than one per input.
                continue;
            }
            foreach (var input in bindings.Keys)
            {
                if (!target.Inputs.ContainsKey(input))
                {
                    problems.Add(new(RegionInputUnknownCode, $"layout.regionInputs.{region}.{input}",
                        $"'{target.Name}' takes " + (target.Inputs.Count == 0
                            ? "no inputs"
                            : string.Join(", ", target.Inputs.Keys))));
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// Pre-order, depth first: the node comes before its descendants.
    /// </summary>
    private static IEnumerable<MarkupNode> Walk(MarkupNode? node)
    {
        if (node is null) yield break;
        yield return node;
        foreach (var child in node.Children)
            foreach (var descendant in Walk(child)) yield return descendant;
    }

    /// <summary>
    /// The pattern a form names, the slot it fills, what the slot holds, and where its grid
    /// children sit.
    /// </summary>
    public static IReadOnlyList<FormProblem> Structural(
        FormDocument document, PatternDocument? pattern, ControlRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var problems = new List<FormProblem>();
        var id = document.Layout?.Pattern;
        // A form that names no pattern gets no structural checks at all, not even the grid cells.
        if (id is not { Length: > 0 }) return problems;

        if (pattern is null)
        {
            problems.Add(new(PatternUnknownCode, "layout.pattern", $"names pattern '{id}', which is not a pattern here"));
            // An unknown pattern stops here, because the slot and cell checks both need its shape.
            return problems;
        }

        foreach (var (region, children) in Regions(document, pattern))
        {
            var slot = pattern.Region(region);
            if (slot is null)
            {
                // A child under a slot that is gone would never be shown, and nothing else would
                // say so.
                problems.Add(new(PatternUnknownCode, "layout.slot",
                    $"names slot '{region}', which pattern '{pattern.Id}' does not have"));
                continue;
            }
            // Arity and accepted types are for slots; every other region is free-form.
            if (slot.Kind == PatternRegionKind.Slot)
            {
                // A Slot whose Min is unset is no constraint.
                if (slot.Min is > 0 && children.Count < slot.Min)
                {
                    problems.Add(new(SlotCountCode, region,
                        $"holds {children.Count}; the slot needs at least {slot.Min}"));
                }
                // A Max of zero or less means there is no upper bound.
                if (slot.Max > 0 && children.Count > slot.Max)
                    problems.Add(new(SlotCountCode, region, $"holds {children.Count}; the slot takes at most {slot.Max}"));

                foreach (var child in children)
                {
                    if (!SlotAccepts.Admits(slot.Accepts, child.Type, registry))
                    {
                        problems.Add(new(SlotAcceptsCode, Where(region, child),
                            $"is a {child.Type}; the '{region}' slot takes "
                            + SlotAccepts.Describe(slot.Accepts)));
                    }
                }
            }
        }

        // Cells are checked over the whole tree, whatever the slot checks found.
        CheckCells(document.Root, pattern, problems);
        return problems;
    }

    /// <summary>
    /// Cells of every grid: a child outside the grid's tracks, or two children in one cell. A root
    /// grid that writes no column list takes its column count from the pattern
    /// (PatternRules.SlotColumns).
    /// </summary>
    private static void CheckCells(MarkupNode node, PatternDocument pattern,
        List<FormProblem> problems, bool root = true)
    {
        // A grid with no children has nothing to place, but line 212 still recurses into it.
        if (IsGrid(node.Type) && node.Children.Count > 0)
        {
            var rows = Tracks(node, "rows", root ? 1 : 1);
            // Only the root grid falls back to the pattern. A root with no "columns" array under a
            // pattern with 3 slot columns gets 3 columns; a nested grid without one gets 1. Rows
            // always fall back to 1.
            var columns = Tracks(node, "columns", root ? PatternRules.SlotColumns(pattern).Count : 1);

            var occupied = new Dictionary<(int Row, int Column), string>();
            foreach (var child in node.Children)
            {
                var (row, column, rowSpan, columnSpan) = Cell(child);
                var where = child.Name is { Length: > 0 } ? child.Name! : child.Type;
                // Example: row 1 with span 2 in a 2-row grid gives 1+2 > 2, so it is outside. A
                // child outside the grid claims no cells, so it never also shows up as an overlap.
                if (row < 0 || column < 0 || row + rowSpan > rows || column + columnSpan > columns)
                {
                    problems.Add(new(CellOutsideGridCode, where,
                        $"sits at row {row}+{rowSpan}, column {column}+{columnSpan}, outside a {rows}×{columns} grid"));
                    continue;
                }

                for (var r = row; r < row + rowSpan; r++)
                    for (var c = column; c < column + columnSpan; c++)
                        if (!occupied.TryAdd((r, c), where))
                        {
                            problems.Add(new(CellOccupiedCode, where,
                                $"shares cell {r},{c} with '{occupied[(r, c)]}' — two controls in one cell "
                                + "draw over each other"));
                        }
            }
        }

        foreach (var child in node.Children) CheckCells(child, pattern, problems, false);
    }

    private static IEnumerable<(string Region, IReadOnlyList<MarkupNode> Children)> Regions(
        FormDocument document, PatternDocument pattern)
    {
        // This yields at most one region. The root's children fill the resolved slot, or else the
        // slot the layout names. When there is neither, nothing is checked.
        var slot = PatternRules.SlotFor(pattern, document.Layout);
        if (slot is null)
        {
            var name = document.Layout?.Slot;
            if (name is { Length: > 0 }) yield return (name, document.Root.Children);
            yield break;
        }
        yield return (slot.Name, document.Root.Children);
    }

    private static string Where(string region, MarkupNode node) =>
        region + "/" + (node.Name is { Length: > 0 } ? node.Name : node.Type);

    private static bool IsGrid(string type) => string.Equals(type, "Grid", StringComparison.OrdinalIgnoreCase);

    private static int Tracks(MarkupNode node, string property, int fallback) =>
        node.Properties.TryGetValue(property, out var tracks) && tracks.ValueKind == JsonValueKind.Array
            ? tracks.GetArrayLength()
            : fallback;

    /// <summary>
    /// A missing row or column means 0. A span below 1 is raised to 1.
    /// </summary>
    private static (int Row, int Column, int RowSpan, int ColumnSpan) Cell(MarkupNode node) =>
        (Int(node, "gridRow"), Int(node, "gridColumn"), Math.Max(1, Int(node, "gridRowSpan", 1)),
            Math.Max(1, Int(node, "gridColumnSpan", 1)));

    /// <summary>
    /// A missing value or one that is not a number takes the fallback.
    /// </summary>
    private static int Int(MarkupNode node, string property, int fallback = 0) =>
        node.Properties.TryGetValue(property, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32()
            : fallback;
}
