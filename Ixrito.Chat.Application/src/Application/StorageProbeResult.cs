namespace Ixrito.Chat.Application;

/// <summary>
/// Outcome of probing the storage connection: whether it connected, with a
/// detail to show.
/// </summary>
public sealed record StorageProbeResult(bool Connected, string Detail);
