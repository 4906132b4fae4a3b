/*
 * Names the three points at which an invoice may be raised.
 */
namespace Ixrito.Drayage.Application;

public enum InvoiceWhen
{
    UpFront,
    OnEachOrderCompleted,
    WhenAllOrdersDelivered
}
