namespace Ixrito.Markup;

using System.Reflection;
using System.Text.Json;

/// <summary>
/// The pattern definitions this library carries.
/// <para>
/// A pattern's composition is maintained in this library and nowhere else.
/// Its rules stay with their producer (ixrito-orion) as markdown — prose,
/// allowed to go stale, never parsed.
/// </para>
/// <para>
/// The V2 patterns render through a PatternDocument: their definition
/// ships here as the embedded .pattern.json.
/// </para>
/// </summary>
public static class PatternLibrary
{
    /// <summary>
    /// Names are cut from resource names by prefix, so a V2 resource also starts with this prefix.
    /// Names filters it out by its own prefix test; do not shorten either constant without keeping
    /// the two sets disjoint.
    /// </summary>
    private const string Prefix = "Ixrito.Markup.Patterns.";
    /// <summary>
    /// This prefix extends Prefix, which is why Names must exclude it explicitly rather than rely
    /// on StartsWith(Prefix) alone.
    /// </summary>
    private const string V2Prefix = "Ixrito.Markup.Patterns.V2.";

    /// <summary>The names of the patterns this library carries, per-element form.</summary>
    public static IReadOnlyList<string> Names { get; } = typeof(PatternLibrary).Assembly
        .GetManifestResourceNames()
        .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
            && !n.StartsWith(V2Prefix, StringComparison.Ordinal)   // the per-element form lives apart
            && n.EndsWith(".pattern.json", StringComparison.Ordinal))
        .Select(n => n[Prefix.Length..^".pattern.json".Length])
        .OrderBy(n => n, StringComparer.Ordinal)
        .ToList();

    /// <summary>The embedded pattern definition for a name, or <c>null</c> if
    /// this library ships no such pattern.</summary>
    public static string? Json(string pattern)
    {
        // An empty name would build the bare "Prefix.pattern.json" resource, so it is rejected
        // before the lookup.
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        // The name goes through Canonical, so a legacy alias such as "entity-form" loads the
        // "record-form" resource. Names lists only current names, never the aliases.
        var resource = Prefix + PatternNames.Canonical(pattern) + ".pattern.json";
        // A missing manifest resource yields a null stream rather than an exception. That null is
        // what turns into the null return, and then Load's error.
        using var stream = typeof(PatternLibrary).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }

        // StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
        // Disposing it also disposes the resource stream, and the outer using then disposes that
        // stream a second time.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The named pattern's skeleton. Fails — loudly, naming what
    /// exists — for a name this library does not ship: there is no other
    /// source for a definition.</summary>
    public static SkeletonDocument Load(string pattern) =>
        SkeletonDocument.Parse(
            Json(pattern)
                ?? throw new InvalidOperationException(
                    $"Mono ships no pattern '{pattern}' — shipped: {string.Join(", ", Names)}"));

    // ---- V2: per-element patterns, resolved by the native markup renderer ----

    /// <summary>Every V2 pattern this library carries, in the PatternDocument
    /// form the renderer resolves. Additive to <see cref="Names"/> — the
    /// PatternFrame names one skeleton per call and never opens a fragment.</summary>
    public static IReadOnlyList<string> PatternNamesShipped { get; } = typeof(PatternLibrary).Assembly
        .GetManifestResourceNames()
        .Where(n => n.StartsWith(V2Prefix, StringComparison.Ordinal) && n.EndsWith(".pattern.json", StringComparison.Ordinal))
        .Select(n => n[V2Prefix.Length..^".pattern.json".Length])
        .OrderBy(n => n, StringComparer.Ordinal)
        .ToList();

    /// <summary>The embedded V2 pattern definition for a name, or
    /// <c>null</c> if this library ships no such pattern.</summary>
    public static string? PatternJsonFor(string pattern)
    {
        // This is the same empty-name guard as Json.
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        // V2 lookups only trim the name and never fold aliases, so an old name resolves here only
        // if a V2 resource is embedded under that exact name.
        var resource = V2Prefix + PatternNames.CanonicalV2(pattern) + ".pattern.json";
        // Resource names are matched exactly, so a name that differs only in case returns null
        // here. This holds even though PatternNames.Same compares names ignoring case.
        using var stream = typeof(PatternLibrary).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The named V2 pattern. Fails — loudly, naming what exists — for
    /// a name this library does not ship: the fragments hold the markup, and
    /// nothing invents it.</summary>
    public static PatternDocument LoadPattern(string pattern) =>
        PatternJson.Deserialize(
            PatternJsonFor(pattern)
                ?? throw new InvalidOperationException(
                    $"Mono ships no pattern '{pattern}' — shipped: {string.Join(", ", PatternNamesShipped)}"));
}

/// <summary>
/// The record a parameter split can be sent: a slot cannot receive a record it
/// does not know how to draw, so each shape is one definition per parameter.
/// </summary>
public static class ParameterTypes
{
    /// <summary>What a parameter split names its parameter as — and carries
    /// the shape the host's record must fill.</summary>
    public static IReadOnlyDictionary<string, string> All { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---- primitives — fields a body renders BY REFERENCE, never as a bare literal ----
            ["string"] = "text",
            ["string[]"] = "a list of texts",
            ["bool"] = "true · false",
            ["number"] = "a number",
            ["id"] = "a record id",
            ["id[]"] = "record ids",

            // ---- Group C — the record's relations, ONE shape each, consumed by the frame bodies ----
            ["CommandBar"] = "items[] { name · label · glyph · enabled · event } — the entity’s commands for one slot; the control renders them and raises event(name)",
            ["Status"]     = "{ current · transitions[] { to · label } } — the record’s status attribute and where it may go",
            ["Breadcrumb"] = "items[] { label · target } — the trail from the shell to here",
            ["node[]"]     = "tree nodes { id · label · children[] }",
            ["section[]"]  = "key-value groups { title · pairs[] }",

            // ---- events ----
            ["event"] = "raised to the host; args named per event",
        };

    /// <summary>Whether <paramref name="type"/> is one this library names.</summary>
    public static bool IsKnown(string? type) => type is not null && All.ContainsKey(type);

    /// <summary>What <paramref name="type"/> means, or <c>null</c> if unknown.</summary>
    public static string? Describe(string? type) => type is null ? null : All.GetValueOrDefault(type);
}

/// <summary>
/// The framework mounts a pattern's code regions may name — a closed vocabulary
/// (roadmap Idea 69).
/// <para>
/// A <see cref="CodeRegion"/> names a mount built in code against a
/// <see cref="SurfaceModel"/>, never writes its markup: this is the set those
/// names are drawn from. The assets versions the definition, so a <c>.cs</c>
/// region's <c>gitRef</c> pins the vocabulary its inputs were declared against.
/// </para>
/// <para>
/// Each mount's parameter names — inputs where its variant fragment takes them,
/// writable outputs, events — are the names that route into the rendered
/// produce environment verbatim, and are what a surface model carries.
/// </para>
/// </summary>
public static class PatternMounts
{
    /// <summary>The closed-set violation's code.</summary>
    public const string UnknownCode = "mount-unknown";

    /// <summary>
    /// The tuple arrays are copied into fresh MountParameter collections, so the literals in All
    /// are not shared with the contracts. The events array is passed through as is.
    /// </summary>
    private static MountContract Mount(
        string name,
        string description,
        (string Name, string Type)[] inputs,
        (string Name, string Type)[] outputs,
        string[] events) =>
        new(
            name,
            description,
            [.. inputs.Select(i => new MountParameter(i.Name, i.Type))],
            [.. outputs.Select(o => new MountParameter(o.Name, o.Type))],
            events);

    /// <summary>Every pattern-mount the library carries, in declared order.</summary>
    public static IReadOnlyList<MountContract> All { get; } =
    [
        Mount(
            "form.header",
            "the record band drawn by PatternFrame",
            [
                ("crumbs", "Breadcrumb"),
                ("title", "string"),
                ("subtitle", "string"),
                ("dirty", "string"),
                ("state", "string"),
                ("commandBar", "CommandBar"),
                ("statusBadge", "Status"),
            ],
            [("compact", "bool")],
            ["crumbClicked", "commandInvoked", "statusChangeRequested"]),

        // The record's tab strip — ALWAYS drawn, a single labelled tab when the entity names one body
        // (PatternFrame.ComputeState). `tabs` is the entity's body titles in ORDER; the strip is host
        // chrome, so activating a tab raises and the host swaps the body the way it swaps tabpanels — the
        // model rides in no output. The header's compact cells carry the same tabs.
        Mount(
            "form.tabs",
            "the record's tab strip — always drawn, one labelled tab when there is one body",
            [("tabs", "string[]"), ("activeTab", "string")],
            [],
            ["tabChanged"]),

        Mount(
            "form.footer",
            "save hint · the entity’s footer commands · Cancel · Save",
            [("hint", "string"), ("commandBar", "CommandBar"), ("canSave", "bool")],
            [("busy", "bool")],
            ["save", "cancel", "commandInvoked"]),

        Mount(
            "view.header",
            "title · counts · the entity’s header commands · the primary action",
            [
                ("title", "string"),
                ("counts", "string"),
                ("commandBar", "CommandBar"),
                ("primaryAction", "string"),
            ],
            [],
            ["primary", "commandInvoked"]),

        Mount(
            "view.filters",
            "segments + search — the filter band",
            [("segments", "string[]"), ("selected", "string"), ("query", "string")],
            [("query", "string")],
            ["filterChanged", "searchChanged"]),

        Mount(
            "view.foot",
            "FootStrip: counts · ticks · the bulk bar",
            [("counts", "string"), ("ticks", "number")],
            [],
            ["bulkDelete", "clearTicks"]),

        Mount(
            "entity.commands.header",
            "the entity’s header command documents",
            [("commandBar", "CommandBar")],
            [],
            ["commandInvoked"]),

        Mount(
            "entity.commands.footer",
            "the entity’s footer command documents",
            [("commandBar", "CommandBar")],
            [],
            ["commandInvoked"]),

        Mount(
            "dialog.title",
            "the dialog’s title",
            [("title", "string")],
            [],
            []),

        Mount(
            "dialog.actions",
            "Cancel · the dialog’s action",
            [("actionLabel", "string"), ("canCommit", "bool")],
            [],
            ["commit", "cancel"]),
    ];

    /// <summary>The name of every pattern-mount (declared order).</summary>
    public static IReadOnlyList<string> Names { get; } = [.. All.Select(m => m.Name)];

    /// <summary>The mount contract named <paramref name="name"/>, or <c>null</c>
    /// when the library names no such pattern-mount.</summary>
    public static MountContract? TryGet(string name) =>
        name is null
            ? null
            : All.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// What is wrong with a code region naming <paramref name="mount"/>, or
    /// <c>null</c> when it names a pattern-mount this library carries.
    /// </summary>
    public static string? Problem(string? mount)
    {
        // Null, empty and whitespace-only names share one message. The one-argument TryGet below
        // would also return null for null, but it would call it "not a mount" instead of "names no
        // mount".
        if (string.IsNullOrWhiteSpace(mount))
        {
            return "a code region names no mount — one of: " + string.Join(", ", Names);
        }

        // The lookup is ordinal and case-sensitive, so "Form.Header" is reported as unknown. It
        // also scans All in order, which is linear in the number of mounts, at most ten here.
        return TryGet(mount) is not null
            ? null
            : $"'{mount}' is not a mount — one of: " + string.Join(", ", Names);
    }
}
