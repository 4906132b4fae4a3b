namespace Ixrito.Markup;

/// <summary>
/// How an entity's form and list routes are answered and maintained (DOCS/ia.md §6): the
/// one table of the three intents, and the resolution rule that makes a BLANK field a
/// valid instruction (ia.md §6.2) — blank means "let it be generated", never "nothing".
///
/// Pure value rules, json in / json out, once.
/// </summary>
public static class EntityRouteRules
{
    /// Routes for a brand-new entity: every field blank, so every route is generated.
    public static EntityRoutes Seed() => new();

    /// <summary>
    /// Lower-cased enum name, so Main reads "main"; it is the suffix of generated form names and
    /// the word in refusal text.
    /// </summary>
    public static string Name(EntityRouteIntent intent) => intent.ToString().ToLowerInvariant();

    /// <summary>
    /// Parsing ignores case and surrounding space, and a numeric string that names no defined
    /// intent is rejected.
    /// </summary>
    public static bool TryParse(string? text, out EntityRouteIntent intent) =>
        Enum.TryParse(text?.Trim(), ignoreCase: true, out intent)
        && Enum.IsDefined(intent);

    /// What a GENERATED form's name is for a given entity — the entity's own stored name
    /// behind the deterministic slug rule (ia.md §6.1: for an entity named "Orders",
    /// generated lookup is `Orders · lookup`, generated form is `orders-main`, generated
    /// start form is `orders-home`).
    public static string GeneratedFormName(EntityDocument entity, EntityRouteIntent intent) =>
        $"{EntityRules.SlugFor(entity.Name)}-{Name(intent)}";

    /// <summary>
    /// The lookup name uses the raw entity name, not the slug, so "Orders" gives "Orders · lookup".
    /// </summary>
    public static string GeneratedLookupName(EntityDocument entity) => $"{entity.Name} · lookup";

    /// The raw stored field for an intent (blank = generated) — never resolved here, so a
    /// write can tell "the operator named this" apart from "the operator let it be
    /// generated", which is the whole abstraction (ia.md §6.2).
    public static string? Target(EntityDocument entity, EntityRouteIntent intent) => intent switch
    {
        EntityRouteIntent.Main => entity.Routes.Main,
        EntityRouteIntent.Home => entity.Routes.Home,
        _ => entity.Routes.Lookup,
    };

    /// The single resolution route every read site calls — a blank field names nothing,
    /// so the generated name rides through, and `Layer` records whether the answer came
    /// from the entity's own field or was generated.
    public static EntityRouteAnswer Resolve(EntityDocument entity, EntityRouteIntent intent)
    {
        // Only a non-empty stored field counts as named; null and empty both fall through to the
        // generated name.
        string? raw = Target(entity, intent);
        if (raw is { Length: > 0 })
        {
            if (intent == EntityRouteIntent.Lookup)
            {
                // A stored lookup is usually a list id; the display name comes from the matching
                // list so a renamed list shows its current name.
                EntityList? list = FindList(entity, raw);
                return new(intent, list?.Name ?? raw, EntityRouteLayer.Entity); // a missing target keeps its raw name
            }
            return new(intent, raw, EntityRouteLayer.Entity);
        }
        return new(intent, intent == EntityRouteIntent.Lookup
            ? GeneratedLookupName(entity)
            : GeneratedFormName(entity, intent), EntityRouteLayer.Generated);
    }

    /// Which intents a form or list name currently answers for this entity through a
    /// stored route field — the one answer the collision gates share (ia.md §6.3), so
    /// the desktop's inline check and any agent read enumerate the same way. An intent
    /// with no stored field is skipped.
    public static IReadOnlyList<EntityRouteIntent> IntentsAnsweredBy(EntityDocument entity, string formOrList)
    {
        List<EntityRouteIntent> hits = [];
        foreach (EntityRouteIntent intent in Intents)
        {
            string? name = Target(entity, intent);
            // An empty string is not skipped here, unlike in Resolve, so it is still compared
            // against the given name.
            if (name is null)
                continue;
            // A lookup hits when the list it resolves to has the given id or name; a form hits on
            // its stored name, compared case-insensitively.
            bool hit = intent == EntityRouteIntent.Lookup
                ? FindList(entity, name) is { } l && (
                    string.Equals(l.Id, formOrList, StringComparison.Ordinal)
                    || string.Equals(l.Name, formOrList, StringComparison.OrdinalIgnoreCase))
                : string.Equals(name, formOrList, StringComparison.OrdinalIgnoreCase);
            if (hit)
                hits.Add(intent);
        }
        return hits;
    }

    /// Refuse a target naming nothing (ia.md §6.4) — the only non-blank state the seam
    /// never substitutes, so an instruction with a typo can never silently become a
    /// different surface. Blank is always valid (used to reset a route); a non-blank
    /// lookup target must resolve to one of this entity's own lists (by name or stored
    /// id), and a non-blank form target to one of its own created forms.
    public static string? Refuse(EntityDocument entity, EntityRouteIntent intent, string? target)
    {
        // Only empty counts as blank here; SetRoute trims and turns whitespace into null before
        // calling.
        if (target is null || target.Length == 0)
            return null; // generated is always allowed

        if (intent == EntityRouteIntent.Lookup)
        {
            if (FindList(entity, target) is not null)
                return null;
            return $"'{target}' is not a list of {entity.Name} — lookup names one of its lists: " +
                   Join(entity.Lists.Select(l => l.Name));
        }

        // Form targets are matched case-insensitively against the forms the entity itself lists.
        if (!entity.Forms.Any(f => string.Equals(f.Form, target, StringComparison.OrdinalIgnoreCase)))
            return $"'{target}' is not a form {entity.Name} lists — {Name(intent)} names one of: " +
                   Join(entity.Forms.Select(f => f.Form));

        return null;
    }

    /// Set one route, or reset it to generated when <paramref name="target"/> is
    /// null/blank — the same mutator the desktop amend row and an agent are each a
    /// client of (ia.md §6.3). Returns null on success, a refusal message on a name
    /// nothing answers (`Refuse`) — the name is only checked for a non-blank write.
    public static string? SetRoute(EntityDocument entity, EntityRouteIntent intent, string? target)
    {
        // Whitespace-only input means reset, and surrounding space never reaches the stored field.
        string? normalized = string.IsNullOrWhiteSpace(target) ? null : target.Trim();
        string? refusal = Refuse(entity, intent, normalized);
        if (refusal is not null)
            return refusal;

        // A lookup target is stored as the list's stable id, never its display name — so a
        // rename keeps the bound lookup on the same list instead of a name edit orphaning it.
        if (normalized is not null && intent == EntityRouteIntent.Lookup)
            normalized = FindList(entity, normalized)!.Id;

        switch (intent)
        {
            case EntityRouteIntent.Main: entity.Routes.Main = normalized; break;
            case EntityRouteIntent.Home: entity.Routes.Home = normalized; break;
            default: entity.Routes.Lookup = normalized; break;
        }
        return null;
    }

    /// Restore one route to generated — turns a stored field into the blank abstraction
    /// again (ia.md §6.3). Never refuses — blank is always valid (`Refuse`).
    public static void Reset(EntityDocument entity, EntityRouteIntent intent) => SetRoute(entity, intent, null);

    /// A route field naming a form or list nothing currently answers for (ia.md §6.3's
    /// "refusal state") — a field that already names something deleted or renamed away.
    /// `detail` is the same message `Refuse` produces ("'x' is not a list of …"), cleared
    /// by pointing the intent at a valid name or restoring generated.
    public static IReadOnlyList<(EntityRouteIntent Intent, string Target, string Detail)> Dangling(EntityDocument entity)
    {
        List<(EntityRouteIntent, string, string)> result = [];
        foreach (EntityRouteIntent intent in Intents)
        {
            string? target = Target(entity, intent);
            if (target is not { Length: > 0 })
                continue; // genuinely blank — resolves to generated, nothing structural to show
            if (Refuse(entity, intent, target) is { } detail)
                result.Add((intent, target, detail));
        }
        return result;
    }

    /// <summary>
    /// An id match wins over a name match, so a list whose name equals another list's id never
    /// captures that lookup.
    /// </summary>
    private static EntityList? FindList(EntityDocument entity, string idOrName) =>
        entity.Lists.FirstOrDefault(l => string.Equals(l.Id, idOrName, StringComparison.Ordinal))
        ?? entity.Lists.FirstOrDefault(l => string.Equals(l.Name, idOrName, StringComparison.OrdinalIgnoreCase));

    private static string Join(IEnumerable<string> names)
    {
        // Blank names are left out of the suggestion list; if none remain the text reads "(none
        // yet)".
        List<string> list = [.. names.Where(n => n.Length > 0)];
        return list.Count == 0 ? "(none yet)" : string.Join(", ", list);
    }

    /// The three intents, in the order the amend menu and `Dangling`'s sentences read —
    /// one place the UI and the refusal text both enumerate (ia.md §6.3).
    public static readonly IReadOnlyList<EntityRouteIntent> Intents =
        [EntityRouteIntent.Main, EntityRouteIntent.Home, EntityRouteIntent.Lookup];
}
