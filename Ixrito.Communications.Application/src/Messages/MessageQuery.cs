namespace Ixrito.Communications.Application.Messages;

/// <summary>Filter for message listings. Every member is optional; absent members don't filter.</summary>
public sealed record MessageQuery(
    MessageState? State = null,
    string? Module = null,
    string? Search = null,
    int Take = 100);
