/*
 * Reads a HealthReading asynchronously; IsBound reports whether the source is bound.
 */
namespace Ixrito.Administration.Application;

public interface IHealthSource
{
    bool IsBound { get; }

    Task<HealthReading> ReadAsync(CancellationToken ct = default);
}
