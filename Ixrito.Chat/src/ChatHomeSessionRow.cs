/*
 * Holds immutable Id, Title and Detail strings, compared by value as a sealed record.
 */
namespace Ixrito.Chat;

public sealed record ChatHomeSessionRow(string Id, string Title, string Detail);
