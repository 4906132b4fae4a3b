using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One tariff leg as persisted.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class RateDocument
{
    /// <summary>
    /// Stored as _id. Inserting an id that is already there is a duplicate-key write error, which
    /// MongoRateStore.SaveAsync turns into RateIdTakenException.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("tariffId")]
    public string TariffId { get; set; } = "";

    [BsonElement("chargeCode")]
    public string ChargeCode { get; set; } = "";

    [BsonElement("from")]
    public DateTime? From { get; set; }

    [BsonElement("to")]
    public DateTime? To { get; set; }

    [BsonElement("originType")]
    public string? OriginType { get; set; }

    [BsonElement("originRef")]
    public string? OriginRef { get; set; }

    [BsonElement("originState")]
    public string? OriginState { get; set; }

    [BsonElement("originKey")]
    public string OriginKey { get; set; } = "";

    [BsonElement("destType")]
    public string? DestType { get; set; }

    [BsonElement("destRef")]
    public string? DestRef { get; set; }

    [BsonElement("destState")]
    public string? DestState { get; set; }

    [BsonElement("destKey")]
    public string DestKey { get; set; } = "";

    [BsonElement("returnType")]
    public string? ReturnType { get; set; }

    [BsonElement("returnRef")]
    public string? ReturnRef { get; set; }

    /// <summary>How the price is worked out.</summary>
    [BsonElement("basis")]
    public string Basis { get; set; } = nameof(PriceBasis.Flat);

    [BsonElement("flat")]
    public decimal? Flat { get; set; }

    [BsonElement("scale")]
    public List<ScaleDocument>? Scale { get; set; }

    [BsonElement("perMile")]
    public decimal? PerMile { get; set; }

    [BsonElement("minimum")]
    public decimal? Minimum { get; set; }

    [BsonElement("changedAt")]
    public DateTimeOffset? ChangedAt { get; set; }

    /// <summary>The domain <see cref="Rate"/>.</summary>
    public Rate ToDomain()
    {
        // A missing or unknown basis string reads as Flat. Of stores an empty scale list as null,
        // so it comes back as a null Scale, not an empty list.
        var price = new RatePrice(
            Enum.TryParse<PriceBasis>(Basis, out var basis) ? basis : PriceBasis.Flat,
            Flat,
            Scale?.Select(s => new ScalePrice(s.Equipment, s.Amount)).ToList(),
            PerMile,
            Minimum);

        // A return is rebuilt only when ReturnType parses as a RateReturnType, and a null
        // ReturnRef becomes "".
        return new Rate(
            Id, TariffId, ChargeCode,
            End(OriginType, OriginRef, OriginState),
            End(DestType, DestRef, DestState),
            price,
            From is { } f ? DateOnly.FromDateTime(f) : null,
            To is { } t ? DateOnly.FromDateTime(t) : null,
            ReturnType is not null && Enum.TryParse<RateReturnType>(ReturnType, out var rt)
                ? new RateReturn(rt, ReturnRef ?? "") : null,
            ChangedAt);
    }

    /// <summary>The persisted shape of a domain <see cref="Rate"/>.</summary>
    public static RateDocument Of(Rate rate) => new()
    {
        Id = rate.Id,
        TariffId = rate.TariffId,
        ChargeCode = rate.ChargeCode,
        From = rate.From?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        To = rate.To?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        OriginType = rate.Origin?.Type.ToString(),
        OriginRef = rate.Origin?.Ref,
        OriginState = rate.Origin?.State is { Length: > 0 } o ? o : null,
        OriginKey = rate.Origin?.Key ?? "",
        DestType = rate.Destination?.Type.ToString(),
        DestRef = rate.Destination?.Ref,
        DestState = rate.Destination?.State is { Length: > 0 } d ? d : null,
        DestKey = rate.Destination?.Key ?? "",
        ReturnType = rate.Return?.Type.ToString(),
        ReturnRef = rate.Return?.Ref is { Length: > 0 } rr ? rr : null,
        Basis = rate.Price.Basis.ToString(),
        Flat = rate.Price.Flat,
        Scale = rate.Price.Scale is { Count: > 0 } s
            ? s.Select(x => new ScaleDocument { Equipment = x.Equipment, Amount = x.Amount }).ToList() : null,
        PerMile = rate.Price.PerMile,
        Minimum = rate.Price.Minimum,
        ChangedAt = rate.ChangedAt,
    };

    /// <summary>
    /// A null or unparseable type gives no endpoint. A missing ref or state becomes "", and Of
    /// writes an empty state back as null.
    /// </summary>
    private static RateEndpoint? End(string? type, string? reference, string? state)
        => type is null || !Enum.TryParse<RateEndpointType>(type, out var t)
            ? null
            : new RateEndpoint(t, reference ?? "", state ?? "");
}
