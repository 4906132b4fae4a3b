/*
 * New organizations start Active, and the registrar makes only Active ones vendors.
 */
namespace Ixrito.Drayage.Application;

public enum OrganizationStatus
{
    Active,
    Inactive
}
