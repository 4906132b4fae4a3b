namespace Ixrito.Persistence;

/// <summary>
/// Instants as the documents keep them: MongoDB stores UTC milliseconds, so a stored time is a
/// UTC <see cref="DateTime"/> and reads back as an offset of zero.
/// </summary>
public static class StoredTime
{
    /// <summary>The instant as stored: UTC, truncated to the millisecond the database keeps.</summary>
    public static DateTime Store(DateTimeOffset value)
    {
        var utc = value.UtcDateTime;
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
    }

    /// <inheritdoc cref="Store(DateTimeOffset)"/>
    public static DateTime? Store(DateTimeOffset? value) => value is { } v ? Store(v) : null;

    /// <summary>A stored time read back; a time of unspecified kind is taken as UTC.</summary>
    public static DateTimeOffset ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Local => new DateTimeOffset(value.ToUniversalTime(), TimeSpan.Zero),
        _ => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc), TimeSpan.Zero),
    };

    /// <inheritdoc cref="ToUtc(DateTime)"/>
    public static DateTimeOffset? ToUtc(DateTime? value) => value is { } v ? ToUtc(v) : null;
}
