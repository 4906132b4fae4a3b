namespace Ixrito.Monitor.Application;

/// <summary>
/// Факт отказа: место, уровень, тип, сообщение, стек и время.
/// </summary>
public sealed record Fault(
    string Id,
    FaultOrigin Origin,
    FaultLevel Level,
    string Type,
    string Message,
    string StackTrace,
    DateTimeOffset At)
{
    /// <summary>Контекст действия.</summary>
    public IReadOnlyDictionary<string, string> Context { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Версия продукта.</summary>
    public string? Version { get; init; }

    /// <summary>Отпечаток по типу и стеку.</summary>
    public string Fingerprint => FaultFingerprint.Of(Type, StackTrace);
}
