namespace Ixrito.Application;

/// <summary>
/// The least-privilege identity: reports no name, so <see cref="OperatorIdentity.NameOf"/>
/// yields <see cref="Unknown"/>.
/// </summary>
public sealed class UnknownOperator : IOperatorIdentity
{
    /// <summary>The canonical unknown-operator string.</summary>
    public const string Unknown = "unknown";

    /// <summary>Shared instance for callers that want the canonical fallback without allocation.</summary>
    public static UnknownOperator Instance { get; } = new();

    /// <inheritdoc />
    public string? Name => null;
}

/// <summary>
/// The per-OS login identity: the signed-in user name the OS already knows.
/// </summary>
public sealed class OsUserOperator : IOperatorIdentity
{
    /// <inheritdoc />
    public string? Name
    {
        get
        {
            var user = Environment.UserName;
            // A blank OS user name is reported as no name so callers fall back to the unknown
            // operator.
            return string.IsNullOrWhiteSpace(user) ? null : user;
        }
    }
}

/// <summary>
/// Normalizes an <see cref="IOperatorIdentity"/> to an audit string — never null, never empty.
/// </summary>
public static class OperatorIdentity
{
    /// <summary>
    /// Normalized operator name for one caller: trimmed, or
    /// <see cref="UnknownOperator.Unknown"/> when null/whitespace.
    /// </summary>
    public static string NameOf(IOperatorIdentity? identity)
    {
        var name = identity?.Name;
        // Whitespace-only names count as absent; for example "  alice " becomes "alice" and "   "
        // becomes "unknown".
        return string.IsNullOrWhiteSpace(name) ? UnknownOperator.Unknown : name.Trim();
    }
}
