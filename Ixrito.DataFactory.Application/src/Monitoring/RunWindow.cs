namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>The span of data a run reads: from <see cref="Start"/> up to <see cref="End"/>.</summary>
public sealed record RunWindow(DateTimeOffset Start, DateTimeOffset End);
