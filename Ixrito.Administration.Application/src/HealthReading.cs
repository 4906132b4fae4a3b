namespace Ixrito.Administration.Application;

/// <summary>A platform module's fault record, as exposed by the Platform API.</summary>
/// <param name="Module">Module name.</param>
/// <param name="Faults">Fault count.</param>
/// <param name="LastBoot">Last boot time, or null.</param>
public sealed record ModuleHealth(string Module, int Faults, DateTime? LastBoot);

/// <summary>The platform's bind state and, once bound, its module health.</summary>
/// <param name="Bound">Whether the platform is bound.</param>
/// <param name="Modules">Module health; empty when unbound.</param>
public sealed record HealthReading(bool Bound, IReadOnlyList<ModuleHealth> Modules);
