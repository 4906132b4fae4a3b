using System.Globalization;
using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One tariff as persisted — its id, its header, and nothing of its rates.
///
/// Dates are the calendar's <c>yyyy-MM-dd</c>.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class TariffDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("dir")]
    public string Direction { get; set; } = nameof(TariffDirection.Income);

    /// <summary>
    /// Of stores an empty party id as null.
    /// </summary>
    [BsonElement("partyOrganizationId")]
    public string? Party { get; set; }

    [BsonElement("market")]
    public string Market { get; set; } = "";

    [BsonElement("note")]
    public string Note { get; set; } = "";

    /// <summary>
    /// Read by Date, so text that is not exactly yyyy-MM-dd comes back as no date.
    /// </summary>
    [BsonElement("from")]
    [BsonIgnoreIfNull]
    public string? From { get; set; }

    [BsonElement("to")]
    [BsonIgnoreIfNull]
    public string? To { get; set; }

    [BsonElement("status")]
    [BsonIgnoreIfNull]
    public string? Status { get; set; }

    [BsonElement("changedAt")]
    [BsonIgnoreIfNull]
    public DateTimeOffset? ChangedAt { get; set; }

    /// <summary>The domain <see cref="Tariff"/>.</summary>
    public Tariff ToDomain() => new(
        Id,
        Enum.TryParse<TariffDirection>(Direction, out var direction) ? direction : TariffDirection.Income,
        Party, Market, Note, Date(From), Date(To),
        Enum.TryParse<TariffStatus>(Status, out var status) ? status : TariffStatus.Active,
        ChangedAt);

    /// <summary>
    /// Gives null for null text or any text that is not exactly yyyy-MM-dd in the invariant
    /// culture, with no exception.
    /// </summary>
    private static DateOnly? Date(string? text)
        => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date : null;

    /// <summary>The persisted shape of a domain <see cref="Tariff"/>.</summary>
    public static TariffDocument Of(Tariff t) => new()
    {
        Id = t.Id,
        Direction = t.Direction.ToString(),
        Party = t.PartyOrganizationId is { Length: > 0 } p ? p : null,
        Market = t.Market,
        Note = t.Note,
        From = t.From?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        To = t.To?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Status = t.Status.ToString(),
        ChangedAt = t.ChangedAt,
    };
}
