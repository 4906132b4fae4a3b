using Ixrito.Reveal;

namespace Ixrito.Markup;

/// <summary>
/// Who a logical model says an entity is: the arithmetic that places entities on a model,
/// the lines drawn between them, and the structural checks a model can fail.
///
/// Pure value rules, json in / json out, against EntityRules. No app state, no disk —
/// this stays in Model, reusable.
/// </summary>
public static class EntityModelRules
{
    /// A named model nobody has open — every file scan must still see it.
    public const string MissingEntity = "model-missing-entity";

    /// The same entity twice on one canvas — a node that cannot be dragged apart.
    public const string DuplicateNode = "model-duplicate-node";

    /// A node that names no entity id.
    public const string EntityWithoutId = "model-entity-without-id";

    /// Auto (DOCS/ia.md §18.6): a grid the OPERATOR'S entity list SEEDS, never a rule
    /// enforced on every read — a hand-arranged model is never touched; only the explicit
    /// re-auto action or a model nobody opened uses this.
    public const int AutoColumns = 4;

    /// <summary>
    /// Horizontal distance between grid columns, also used as the step when a node is added beside
    /// the bottom row's rightmost node.
    /// </summary>
    public const float AutoColumnPitch = 320f;
    /// <summary>
    /// Height of a box with no attributes; with AutoRowPerAttribute a box of 3 attributes is 40 + 3
    /// × 24 = 112 tall.
    /// </summary>
    public const float AutoRowBase = 40f;

    /// Per attribute — a header box grows with its attributes, so the pitch down a column
    /// grows with that column's tallest.
    public const float AutoRowPerAttribute = 24f;

    /// The gap between stacked boxes, so the top cards' bezier downs' legs are tall enough to
    /// curl rightward — vertical-first, ia.md §18.6.
    public const float AutoRowGap = 60f;

    /// A fresh, empty model with a new id and the given name.
    public static EntityModelDocument NewModel(string name) =>
        new() { Id = Guid.NewGuid().ToString("n"), Name = name };

    /// Auto (DOCS/ia.md §18.6): a plain grid in a name-sorted order — junction entities
    /// last, otherwise alphabetical — left to right then down, one per entity,
    /// nothing optimised: a start for arranging, not an answer.
    public static EntityModelDocument Auto(IReadOnlyList<EntityDocument> all)
    {
        // The blank id marks this as a generated layout with no stored identity of its own.
        EntityModelDocument model = new() { Id = "", Name = "All entities" };
        // Entities with no id are dropped because a node binds by id; the ordinal name tiebreak
        // keeps the grid the same for the same input.
        List<EntityDocument> entities = [.. all
            .Where(e => e.Id.Length > 0)
            .OrderBy(e => e.IsJunction ? 1 : 0) // junction library entries last
            .ThenBy(e => e.Name, StringComparer.Ordinal)];

        // Row heights differ by attribute count, so rows are laid in a prefix sum of
        // each row's own tallest, not one shared row height.
        List<float> rowHeight = [];
        for (int i = 0; i < entities.Count; i++)
        {
            // With 4 columns, entity 5 (index 5) lands in row 1, column 1.
            int row = i / AutoColumns;
            int col = i % AutoColumns;
            // Grows the row list lazily so the first entity of each new row has a slot to write
            // its height into.
            while (rowHeight.Count <= row)
                rowHeight.Add(0);
            // An entity with no attributes still gets the base height, so an empty row is never
            // zero tall.
            float height = AutoRowBase + (AutoRowPerAttribute * entities[i].Attributes.Count);
            rowHeight[row] = Math.Max(rowHeight[row], height);
            // Y is the sum of every earlier row's tallest box plus one gap each; rows above are
            // already final, since entities are placed in row order.
            float y = 0;
            // Example: rows of height 112 and 64 put row 2 at 112 + 60 + 64 + 60 = 296.
            for (int r = 0; r < row; r++)
                y += rowHeight[r] + AutoRowGap;
            model.Nodes.Add(new EntityModelNode
            {
                Entity = entities[i].Id,
                X = col * AutoColumnPitch,
                Y = y,
            });
        }
        return model;
    }

    /// A model's nodes resolved against the listed entities (ia.md §5): a node naming an
    /// entity nobody has open is a LEGAL state, reported every time rather than
    /// auto-fixed, and its `Entity` is NULL when there is no entity to draw.
    public static List<EntityModelResolvedNode> Resolve(
        EntityModelDocument model,
        IReadOnlyList<EntityDocument> all)
    {
        // Duplicate ids collapse to the first entity listed, so a resolved node always maps to a
        // single entity.
        Dictionary<string, EntityDocument> byId = all
            .Where(e => e.Id.Length > 0)
            .GroupBy(e => e.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // One resolved entry per node in node order, including nodes whose entity is missing
        // (null).
        return model.Nodes
            .Select(n => new EntityModelResolvedNode(n, byId.GetValueOrDefault(n.Entity)))
            .ToList();
    }

    /// Place an entity on the model — refused for an entity with no stable id or one
    /// already on this model. With no position given it falls next to the bottom row's
    /// rightmost node, or starts a fresh row under it when that row is full.
    public static string? AddNode(
        EntityModelDocument model,
        EntityDocument entity,
        float? x = null,
        float? y = null)
    {
        // A blank id would match every other id-less entity and can never be resolved back, so it
        // is refused before any other check.
        if (entity.Id.Length == 0)
            return $"'{entity.Name}' has no stable id — save it once so it has one; a model node binds by id, never by name";
        // At most one node per entity id; a second would sit on top of the first.
        if (model.Nodes.Any(n => n.Entity == entity.Id))
            return $"'{entity.Name}' is already on this model";
        (float nodeX, float nodeY) = (x, y) is (float fx, float fy)
            ? (fx, fy)
            : NextFreePosition(model);
        // An explicit position is used only when both coordinates are given; one alone falls back
        // to the computed position.
        model.Nodes.Add(new EntityModelNode { Entity = entity.Id, X = nodeX, Y = nodeY });
        return null;
    }

    /// Remove every node naming this entity — never the entity itself.
    public static bool RemoveNode(EntityModelDocument model, string entityId) =>
        model.Nodes.RemoveAll(n => n.Entity == entityId) > 0;

    /// Move/persist one node's position, and its collapsed bit when given. False when the
    /// entity is not on this model — the caller resolves a graph address to an entity
    /// first, so this should not happen outside a stale snapshot.
    public static bool SetPosition(
        EntityModelDocument model,
        string entityId,
        float x,
        float y,
        bool? collapsed = null)
    {
        // Only the first matching node moves; a duplicate left by a hand-edited file keeps its old
        // position.
        EntityModelNode? node = model.Nodes.FirstOrDefault(nd => nd.Entity == entityId);
        if (node is null)
            return false;
        node.X = x;
        node.Y = y;
        // A null collapsed leaves the stored bit as it is, so a plain drag never expands or
        // collapses a box.
        if (collapsed is { } c)
            node.Collapsed = c;
        return true;
    }

    /// Every DRAWN line between two nodes both resolved (ia.md §5): one per declared
    /// relationship whose target is an entity on this model. A relationship naming
    /// nobody, or naming an entity this model does not draw, is not a line.
    public static List<EntityModelEdge> EdgesOf(
        EntityModelDocument model,
        IReadOnlyList<EntityDocument> all)
    {
        // Missing entities are dropped first, so every edge has both ends drawn.
        List<EntityDocument> nodes = Resolve(model, all)
            .Where(r => r.Entity is not null)
            .Select(r => r.Entity!)
            .ToList();
        // Relationships target entities by name while nodes bind by id, so targets are matched
        // through a name map; a name shared by two drawn entities resolves to the first.
        Dictionary<string, EntityDocument> byName = nodes
            .GroupBy(e => e.Name)
            .ToDictionary(g => g.Key, g => g.First());
        List<EntityModelEdge> edges = [];
        foreach (EntityDocument from in nodes)
        {
            // A Junction relationship is real but there is no line — its two
            // single relationships each draw their own (ia.md §18.2).
            foreach (EntityRelationship r in from.Relationships)
                if (r.Storage != EntityRelationshipStorage.Junction
                    && byName.TryGetValue(r.Target, out EntityDocument? to))
                    edges.Add(new EntityModelEdge(from.Id, to.Id, from, r));
        }
        return edges;
    }

    /// Every structural problem on a model (ia.md §5) — an unknown entity, a node wearing
    /// no id, one entity twice.
    public static List<EntityModelProblem> Validate(
        EntityModelDocument model,
        IReadOnlyList<EntityDocument> all)
    {
        List<EntityModelProblem> problems = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        HashSet<string> knownIds = all
            .Where(e => e.Id.Length > 0)
            .Select(e => e.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (EntityModelNode node in model.Nodes)
        {
            // The checks are exclusive in this order: a blank id is never also reported as a
            // duplicate or missing, and a second copy is reported as a duplicate, not missing.
            if (node.Entity.Length == 0)
                problems.Add(new(EntityWithoutId, "error", "a node names no entity id"));
            else if (!seen.Add(node.Entity))
                problems.Add(new(DuplicateNode, "error", $"entity '{node.Entity}' appears twice on the model"));
            else if (!knownIds.Contains(node.Entity))
                problems.Add(new(MissingEntity, "warning",
                    $"entity '{node.Entity}' is on the model but no entity file has that id"));
        }
        return problems;
    }

    /// Whether the structure is good enough to BIND (ia.md §5): null when no error-level
    /// problem is found, otherwise the error messages joined.
    public static string? Structural(
        EntityModelDocument model,
        IReadOnlyList<EntityDocument> all)
    {
        // Warnings never block binding; only error-level problems contribute to the joined
        // message.
        List<string> errors = [.. Validate(model, all).Where(p => p.IsError).Select(p => p.Message)];
        return errors.Count == 0 ? null : string.Join("; ", errors);
    }

    /// The dependency footer (ia.md §5, §20) for every resolved node on the model, by
    /// entity id, as `EntityRules.Dependencies` answers it.
    public static Dictionary<string, List<EntityDependencyRow>> DependenciesOf(
        EntityModelDocument model,
        IReadOnlyList<EntityDocument> all,
        IEnumerable<KeyValuePair<string, string>> formFiles,
        IReadOnlyList<(string Path, EntityModelDocument Model)> models)
    {
        // The form files are copied once so each entity's lookup can read them again without
        // re-enumerating the source.
        List<KeyValuePair<string, string>> forms = [.. formFiles];
        Dictionary<string, List<EntityDependencyRow>> result = new(StringComparer.Ordinal);
        foreach (EntityModelResolvedNode node in Resolve(model, all))
        {
            // Unresolved nodes get no footer; a duplicate node writes the same key twice, with the
            // last write kept.
            if (node.Entity is not { } entity)
                continue;
                result[entity.Id] = EntityRules.Dependencies(entity, all, forms, models);
        }
        return result;
    }

    private static (float X, float Y) NextFreePosition(EntityModelDocument model)
    {
        // The first node of an empty model goes to the origin.
        if (model.Nodes.Count == 0)
            return (0, 0);
        // The bottom row is every node within half a unit of the lowest Y, which allows for float
        // drift from dragging.
        float maxY = model.Nodes.Max(n => n.Y);
        List<EntityModelNode> bottom = [.. model.Nodes.Where(n => Math.Abs(n.Y - maxY) < 0.5f)];
        // A full bottom row opens a new row one base height plus one gap lower, at x = 0: with
        // maxY 200 the new node lands at (0, 300).
        return bottom.Count < AutoColumns
            // The bottom row has a free column: next to its rightmost node.
            ? (bottom.Max(n => n.X) + AutoColumnPitch, maxY)
            // Full: a fresh row under it — never the origin, which is someone's
            // arrangement already.
            : (0, maxY + AutoRowBase + AutoRowGap);
    }
}
