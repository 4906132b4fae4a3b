namespace Ixrito.Administration.Application;

/// <summary>A channel (ingestion) key.</summary>
/// <param name="Id">Key identifier.</param>
/// <param name="Customer">Customer label.</param>
/// <param name="Products">Bound products, by code.</param>
/// <param name="Revoked">Whether it is revoked.</param>
/// <param name="CreatedAt">When it was issued.</param>
/// <param name="CreatedBy">The admin OID that issued it.</param>
/// <param name="HasWebhook">Whether verdicts are callback-delivered.</param>
public sealed record ChannelKey(
    string Id,
    string Customer,
    IReadOnlyList<string> Products,
    bool Revoked,
    DateTime CreatedAt,
    string CreatedBy,
    bool HasWebhook);
