/*
 * Immutable result stating whether saving is allowed and how many errors were counted.
 */
namespace Ixrito.Chat;

public sealed record JsonValidation(bool CanSave, int ErrorCount)
{
    /// <summary>
    /// Shared instance that blocks saving while reporting zero errors.
    /// </summary>
    public static JsonValidation Unknown { get; } = new(false, 0);
}
