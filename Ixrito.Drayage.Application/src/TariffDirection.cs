/*
 * Marks a tariff as income or as cost.
 */
namespace Ixrito.Drayage.Application;

public enum TariffDirection { Income, Cost }
