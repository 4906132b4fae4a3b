namespace Ixrito.Administration.Application;

/// <summary>No health source bound: not bound, and a reading says so with no modules.</summary>
public sealed class NoHealthSource : IHealthSource
{
    public bool IsBound => false;

    public Task<HealthReading> ReadAsync(CancellationToken ct = default) =>
        Task.FromResult(new HealthReading(false, []));
}
