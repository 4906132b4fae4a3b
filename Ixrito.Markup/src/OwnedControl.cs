using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>An <c>OwnedControl</c> (§7.2): owned by the contract, listed in
/// the manifest, not part of any app's seam.</summary>
public sealed record OwnedControl(
    string Name,
    string Type,
    IReadOnlyDictionary<string, JsonElement> Properties,
    string Rule);
