/*
 * Holds an environment's stored fields and resolves its type: the explicit Type when set,
 * otherwise one inferred from the name's prefix.
 */
namespace Ixrito.Markup.Storage;

public sealed class EnvironmentRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string TenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public EnvironmentType? Type { get; set; }

    public EnvironmentType EffectiveType
    {
        get
        {
            if (Type.HasValue)
                return Type.Value;

            // Prefix checks ignore case, so "DEV-01" with no Type yields Development.
            if (Name.StartsWith("dev", StringComparison.OrdinalIgnoreCase))
                return EnvironmentType.Development;

            // "staging" needs its own check since it does not begin with "stg".
            if (Name.StartsWith("stg", StringComparison.OrdinalIgnoreCase) ||
                Name.StartsWith("staging", StringComparison.OrdinalIgnoreCase))
                return EnvironmentType.Staging;

            if (Name.StartsWith("prod", StringComparison.OrdinalIgnoreCase) ||
                Name.StartsWith("prd", StringComparison.OrdinalIgnoreCase))
                return EnvironmentType.Production;

            // An empty or unmatched name, such as "qa1", falls back to Sandbox.
            return EnvironmentType.Sandbox;
        }
    }
}
