using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>A parsed <c>ControlDef</c> (ixrito.contract.md §4).</summary>
public sealed record ContractControl(
    string Id,
    string Type,
    IReadOnlyDictionary<string, JsonElement> Properties,
    string Prose);
