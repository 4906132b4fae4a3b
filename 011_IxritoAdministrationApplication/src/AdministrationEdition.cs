namespace Ixrito.Administration.Application;

/// <summary>
/// Edition reported by the platform's edition check.
/// </summary>
public enum AdministrationEdition
{
    Customer,
    Factory
}
