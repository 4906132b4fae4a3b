namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>The outcome of the last connection test of a linked service.</summary>
public enum ServiceHealth
{
    /// <summary>
    /// Untested is the last member, so a default ServiceHealth is Reachable, not Untested.
    /// </summary>
    Reachable,
    Unreachable,
    Untested,

    /// <summary>The name the module's service counts use for <see cref="Reachable"/>.</summary>
    Healthy = Reachable,
}
