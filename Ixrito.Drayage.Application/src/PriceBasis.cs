/*
 * How a price is figured: flat, by container scale, or per mile.
 */
namespace Ixrito.Drayage.Application;

public enum PriceBasis
{
    Flat,
    ContainerScale,
    PerMile
}
