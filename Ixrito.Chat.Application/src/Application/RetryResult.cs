/*
 * Immutable result pairing a started flag with an optional refusal text.
 */
namespace Ixrito.Chat.Application;

public sealed record RetryResult(bool Started, string? Refusal);
