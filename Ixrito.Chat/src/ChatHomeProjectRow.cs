/*
 * Holds immutable Id, Name and Detail strings; instances with equal fields compare equal.
 */
namespace Ixrito.Chat;

public sealed record ChatHomeProjectRow(string Id, string Name, string Detail);
