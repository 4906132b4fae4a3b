namespace Ixrito.Drayage.Application;

/// <summary>
/// Where a quote is in its life. <see cref="Converted"/> marks a quote that
/// has been turned into an order.
/// </summary>
public enum QuoteStatus { Draft, Sent, Accepted, Expired, Converted }
