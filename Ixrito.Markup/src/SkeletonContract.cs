/*
 * Turns a handoff's JSON text into a SkeletonContract: its control inventory, and from its
 * "layout" object the owned switches, slot fills, proposed slots, pattern and version. Parse reads
 * everything through a JsonDocument and copies the values into dictionaries and lists before the
 * document is disposed. Every dictionary it builds compares keys case-insensitively. Missing or
 * wrongly typed parts fall back to empty values instead of failing. Empty gives the contract a
 * screen holds before any handoff, carrying the skeleton's pattern and version.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// What a handoff asks of a skeleton — the same parse on every host.
/// </summary>
public sealed class SkeletonContract
{
    [Description("The screen this contract is for (the handoff's \"screen\").")]
    public string Screen { get; init; } = "";

    [Description("The pattern the contract was written against.")]
    public string Pattern { get; init; } = "";

    [Description("The skeleton version the contract was written against.")]
    public int Version { get; init; }

    /// <summary>
    /// Parse stores false only for a JSON false, so "header": false turns that control off, while
    /// true, null, a string or a number all leave it on.
    /// </summary>
    [Description("Owned controls the screen switches off (name → false).")]
    public IReadOnlyDictionary<string, bool> Owned { get; init; } = new Dictionary<string, bool>();

    [Description("Slot fills: slot name → control ids, in order. A one-slot lists one id.")]
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Slots { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();

    [Description("Slots the screen needed and the skeleton lacks — candidates for its next version.")]
    public IReadOnlyList<ProposedSlot> ProposedSlots { get; init; } = Array.Empty<ProposedSlot>();

    /// <summary>
    /// Parse sets this only from a non-empty JSON string; a missing, non-string or empty "entity"
    /// leaves it null.
    /// </summary>
    public string? Entity { get; init; }

    [Description("The handoff's control inventory, keyed by id.")]
    public IReadOnlyDictionary<string, ContractControl> Controls { get; init; }
        = new Dictionary<string, ContractControl>();

    /// <summary>
    /// Empty sets this to true even though it has no layout to read.
    /// </summary>
    [Description("True when the handoff carries a layout section at all.")]
    public bool HasLayout { get; init; }

    /// <summary>What a screen holds before its handoff arrives — every owned control on, no fills.</summary>
    public static SkeletonContract Empty(SkeletonDocument skeleton)
        => new() { Screen = "(no contract)", Pattern = skeleton.Pattern, Version = skeleton.Version, HasLayout = true };

    /// <summary>
    /// Throws a JsonException from JsonDocument.Parse when the text is not valid JSON.
    /// </summary>
    public static SkeletonContract Parse(string handoffJson)
    {
        using var doc = JsonDocument.Parse(handoffJson);
        var root = doc.RootElement;

        var controls = new Dictionary<string, ContractControl>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("controls", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var entry in cs.EnumerateArray())
            {
                // A control with a missing or empty id is skipped. A repeated id, even one that
                // differs only in case, replaces the earlier entry.
                var id = entry.TryGetProperty("id", out var i) ? i.GetString() : null;
                if (string.IsNullOrEmpty(id))
                    continue;
                controls[id] = new ContractControl(
                    id,
                    entry.TryGetProperty("type", out var t) ? t.GetString() : null,
                    SkeletonDocument.ReadProperties(entry, "properties"),
                    entry.TryGetProperty("control", out var c) ? c.GetString() : null);
            }

        // Only an object counts as a layout. A layout that is an array or null leaves owned,
        // slots, proposed slots, pattern and version at their empty defaults.
        var hasLayout = root.TryGetProperty("layout", out var layout) && layout.ValueKind == JsonValueKind.Object;
        var owned = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var slots = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var proposedSlots = new List<ProposedSlot>();

        if (hasLayout)
        {
            if (layout.TryGetProperty("owned", out var o) && o.ValueKind == JsonValueKind.Object)
                foreach (var p in o.EnumerateObject())
                    owned[p.Name] = p.Value.ValueKind != JsonValueKind.False;

            // An array becomes its items in order, with each null item read as "". Any other value
            // becomes a one-item list, so "main": "grid1" gives ["grid1"].
            if (layout.TryGetProperty("slots", out var s) && s.ValueKind == JsonValueKind.Object)
                foreach (var p in s.EnumerateObject())
                    slots[p.Name] = p.Value.ValueKind == JsonValueKind.Array
                        ? p.Value.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                        : new[] { p.Value.GetString() ?? "" };

            // Each proposed slot is an object keyed by slot name. A missing or non-array "fill"
            // gives an empty list, and a missing "why" gives null.
            if (layout.TryGetProperty("proposedSlots", out var proposed) && proposed.ValueKind == JsonValueKind.Object)
                foreach (var p in proposed.EnumerateObject())
                    proposedSlots.Add(new ProposedSlot(
                        p.Name,
                        p.Value.TryGetProperty("fill", out var fill) && fill.ValueKind == JsonValueKind.Array
                            ? fill.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                            : Array.Empty<string>(),
                        p.Value.TryGetProperty("why", out var why) ? why.GetString() : null));
        }

        // Version reads only a JSON number and otherwise stays 0, and Pattern is "" without a
        // layout.
        return new SkeletonContract
        {
            Screen = root.TryGetProperty("screen", out var screen) ? screen.GetString() ?? "" : "",
            Entity = root.TryGetProperty("entity", out var entity) && entity.ValueKind == JsonValueKind.String
                ? entity.GetString() is { Length: > 0 } e ? e : null
                : null,
            Pattern = hasLayout && layout.TryGetProperty("pattern", out var pattern) ? pattern.GetString() ?? "" : "",
            Version = hasLayout && layout.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Number
                ? version.GetInt32()
                : 0,
            Owned = owned,
            Slots = slots,
            ProposedSlots = proposedSlots,
            Controls = controls,
            HasLayout = hasLayout
        };
    }
}
