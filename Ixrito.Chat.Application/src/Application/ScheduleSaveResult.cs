/*
 * Pairs an optional saved schedule with a refusal; success means no refusal.
 */
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public sealed record ScheduleSaveResult(ChatScheduleData? Saved, string? Refusal)
{
    public bool Ok => Refusal is null;
}
