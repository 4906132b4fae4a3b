/*
 * Holds an immutable Id and Name pair of strings, with value-based record equality.
 */
namespace Ixrito.Chat;

public sealed record ChatHomeAgentChip(string Id, string Name);
