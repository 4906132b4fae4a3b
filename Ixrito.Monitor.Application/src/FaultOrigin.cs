namespace Ixrito.Monitor.Application;

/// <summary>Где в продукте упал код: приложение → модуль → поверхность.</summary>
public sealed record FaultOrigin(string App, string Module, string? Surface = null)
{
    /// <summary>
    /// Only a null Surface drops the third segment; an empty one still appends it.
    /// </summary>
    public override string ToString() =>
        Surface is null ? $"{App} · {Module}" : $"{App} · {Module} · {Surface}";
}
