/*
 * Builds a SlotSpec from one JSON slot object, where absent or differently typed fields mostly
 * fall back to false, null or empty.
 */
using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>A parsed <c>SlotSpec</c> (§5.2).</summary>
public sealed record SlotSpec(
    string Name,
    bool Required,
    bool Many,
    int? Max,
    IReadOnlyList<string> Accepts,
    bool Pending,
    string? Note)
{
    internal static SlotSpec Parse(string name, JsonElement e)
    {
        // Only the JSON literal true counts; the string "true" gives false.
        bool required = e.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True;
        // "Many" in any casing sets many; a missing key leaves it false.
        bool many = e.TryGetProperty("cardinality", out var c)
            && string.Equals(c.GetString(), "many", StringComparison.OrdinalIgnoreCase);
        int? max = e.TryGetProperty("max", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : null;
        // Null array entries become empty strings, so the list keeps its length.
        IReadOnlyList<string> accepts = e.TryGetProperty("accepts", out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray().Select(x => x.GetString() ?? "")] : [];
        bool pending = e.TryGetProperty("pending", out var pg) && pg.ValueKind == JsonValueKind.True;
        string? note = e.TryGetProperty("note", out var n) ? n.GetString() : null;
        return new SlotSpec(name, required, many, max, accepts, pending, note);
    }
}
