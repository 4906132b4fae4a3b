/*
 * The two roles an organization can hold: customer or vendor.
 */
namespace Ixrito.Drayage.Application;

public enum OrganizationRole
{
    Customer,
    Vendor
}
