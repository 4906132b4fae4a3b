namespace Ixrito.Administration.Application;

/// <summary>
/// Edition reported by the platform's edition check.
/// </summary>
public enum AdministrationEdition
{
    Customer,
    Factory,
    /// <summary>The host names no edition of its own; the platform's edition check decides.</summary>
    Headless
}
