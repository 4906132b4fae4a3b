/*
 * The four states a price sheet can be in.
 */
namespace Ixrito.Drayage.Application;

public enum TariffStatus { Draft, Active, Superseded, Archived }
