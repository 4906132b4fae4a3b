namespace Ixrito.Markup;

using System.ComponentModel;
using System.Text.Json;

// A skeleton is two things in one file. The tree is the gesture: where things go.
// The slots block underneath is the ownership: which of those places a contract
// may give away, what it may put there, and the one view it may recommend there.
//
// Everything the designer says is read back verbatim -- property names, enum
// values, slot names -- so the generator forwards them and the compiler, not
// this reader, is the judge of whether they exist.

/// <summary>
/// A skeleton as read from its file: the pattern it implements, the slot
/// catalogue, the controls it supplies itself, the tree with holes, and the
/// toolkit work it is still waiting on.
/// </summary>
public sealed class SkeletonDocument
{
    /// <summary>Skeleton version. A contract written against another version does not import.</summary>
    [Description("Skeleton version. A contract written against another version does not import.")]
    public int Version { get; init; }

    /// <summary>The design rule the skeleton implements, for the report.</summary>
    [Description("The design rule the skeleton implements, for the report.")]
    public string? Source { get; init; }

    /// <summary>The pattern this skeleton is ("entity-main-view"). A contract must name the same one.</summary>
    [Description("The pattern this skeleton is (\"entity-main-view\"). A contract must name the same one.")]
    public string Pattern { get; init; } = "";

    /// <summary>The slot catalogue, keyed by slot name.</summary>
    [Description("The slot catalogue, keyed by slot name.")]
    public IReadOnlyDictionary<string, SlotSpec> Slots { get; init; } = new Dictionary<string, SlotSpec>();

    /// <summary>The controls the skeleton supplies itself, keyed by name; a contract may switch one off.</summary>
    [Description("The controls the skeleton supplies itself, keyed by name; a contract may switch one off.")]
    public IReadOnlyDictionary<string, OwnedControl> Owned { get; init; } = new Dictionary<string, OwnedControl>();

    /// <summary>The tree with holes.</summary>
    [Description("The tree with holes.")]
    public SkeletonNode Root { get; init; } = new();

    /// <summary>Toolkit work the skeleton is waiting on, as the designer wrote it.</summary>
    [Description("Toolkit work the skeleton is waiting on, as the designer wrote it.")]
    public IReadOnlyList<string> Pending { get; init; } = Array.Empty<string>();

    public static SkeletonDocument Parse(string json)
    {
        // The document is disposed at the end of this method; anything kept past it must be a
        // copy, not a live element.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Slot names compare case-insensitively, so "Footer" and "footer" land on one key and the
        // later entry in the file wins.
        var slots = new Dictionary<string, SlotSpec>(StringComparer.OrdinalIgnoreCase);

        if (root.TryGetProperty("slots", out var slotsEl))
            foreach (var p in slotsEl.EnumerateObject())
                slots[p.Name] = SlotSpec.Parse(p.Name, p.Value);

        // Case-insensitive like the slot catalogue: owned names differing only in case collapse,
        // and the last one read is kept.
        var owned = new Dictionary<string, OwnedControl>(StringComparer.OrdinalIgnoreCase);

        if (root.TryGetProperty("owned", out var ownedEl))
            foreach (var p in ownedEl.EnumerateObject())
            {
                owned[p.Name] = new OwnedControl(
                    p.Name,
                    p.Value.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "",
                    ReadProperties(p.Value, "properties"),
                    p.Value.TryGetProperty("rule", out var r) ? r.GetString() : null);
            }

        return new SkeletonDocument
        {
            Version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0,
            Source = root.TryGetProperty("source", out var s) ? s.GetString() : null,
            Pattern = root.TryGetProperty("pattern", out var pt) ? pt.GetString() ?? "" : "",
            Slots = slots,
            Owned = owned,
            Root = root.TryGetProperty("root", out var sk) ? SkeletonNode.Parse(sk) : new SkeletonNode(),
            Pending = root.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.Array
                ? [.. pe.EnumerateArray().Select(x => x.GetString() ?? "")]
                : Array.Empty<string>(),
        };
    }

    internal static Dictionary<string, JsonElement> ReadProperties(JsonElement element, string key)
    {
        // Property names also compare case-insensitively, so a repeated name keeps its last value
        // rather than failing.
        var props = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        if (element.TryGetProperty(key, out var bag) && bag.ValueKind == JsonValueKind.Object)
            foreach (var p in bag.EnumerateObject())
                props[p.Name] = p.Value.Clone();

        return props;
    }
}

// The tree is type-agnostic on purpose. The reader has a slot side to it: a
// node that points at a slot is a different kind of thing from a node that is
// literally there, so it carries the slot's name where a visual node carries
// its type. What a contract puts in that slot is still decided by the pattern
// the catalogue belongs to.
/// <summary>
/// One node. Either a type the pattern already believes will be there ("GroupBox"),
/// or a slot the skeleton asks the contract to drive ("slot": "footer"), in which
/// case <see cref="Type"/> names nothing in particular -- what goes there is the
/// contract's call, bounded by the slot's own description.
///
/// <see cref="Owned"/> is the other kind of non-visual node, the one the pattern
/// keeps for itself: a control the skeleton supplies and a contract may switch
/// off. <see cref="SlotRegion"/> is a slot's host inside an owned control.
/// </summary>
public sealed class SkeletonNode
{
    public string? Type { get; init; }
    public string? Name { get; init; }
    public IReadOnlyDictionary<string, JsonElement> Properties { get; init; } = new Dictionary<string, JsonElement>();
    public string? Slot { get; init; }
    // The slot's own starting layout.
    public IReadOnlyDictionary<string, JsonElement> Defaults { get; init; } = new Dictionary<string, JsonElement>();
    public string? Owned { get; init; }
    public IReadOnlyList<SkeletonNode> Children { get; init; } = [];
    public IReadOnlyList<string> PendingProperties { get; init; } = Array.Empty<string>();
    // A container node inside an owned control: here is where that control's
    // slot (`slotRegion`) mounts.
    public string? SlotRegion { get; init; }

    /// <summary>
    /// A node counts as a slot only when the file gave a "slot" string; a JSON null there leaves it
    /// a plain node.
    /// </summary>
    public bool IsSlot => Slot is not null;
    public bool IsOwned => Owned is not null;

    /// <summary>
    /// Precedence: an explicit name always wins; otherwise an owned node labels as "owned X", a
    /// slot as "slot X", and a plain node by its type. A node with Owned and Slot both set labels
    /// as its slot.
    /// </summary>
    public string Label => Name ?? Slot switch { null when Owned is not null => "owned " + Owned, null => Type ?? "?", _ => "slot " + Slot };

    internal static SkeletonNode Parse(JsonElement e)
    {
        var children = new List<SkeletonNode>();

        if (e.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
            children.AddRange(ch.EnumerateArray().Select(Parse));

        // Split children may also be given as the "first" and "second"
        // properties; they are appended after the child array.
        if (e.TryGetProperty("first", out var first) && first.ValueKind == JsonValueKind.Object)
            children.Add(Parse(first));

        // Only an object counts; a "second" of null or another kind is ignored rather than parsed.
        if (e.TryGetProperty("second", out var second) && second.ValueKind == JsonValueKind.Object)
            children.Add(Parse(second));

        var pending = new List<string>();

        if (e.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.Array)
            pending.AddRange(pe.EnumerateArray().Select(x => x.GetString() ?? ""));

        return new SkeletonNode
        {
            Type = e.TryGetProperty("type", out var t) ? t.GetString() : null,
            Name = e.TryGetProperty("name", out var n) ? n.GetString() : null,
            Properties = SkeletonDocument.ReadProperties(e, "properties"),
            Slot = e.TryGetProperty("slot", out var s) ? s.GetString() : null,
            Defaults = SkeletonDocument.ReadProperties(e, "defaults"),
            Owned = e.TryGetProperty("owned", out var o) ? o.GetString() : null,
            Children = children,
            PendingProperties = pending,
            SlotRegion = e.TryGetProperty("slotRegion", out var sr) ? sr.GetString() : null,
        };
    }
}
