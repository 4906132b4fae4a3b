namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// How stale a feed is allowed to be before it shows as late.
/// </summary>
public enum Freshness
{
    /// <summary>Within a day. Still ticking.</summary>
    Fresh,

    /// <summary>Past a day, inside two. Not yet a failure, already worth watching.</summary>
    Ageing,

    /// <summary>Past two days, or never written at all. The "feed is late" state.</summary>
    Stale,

    /// <summary>The storage's name for <see cref="Stale"/>.</summary>
    Critical = Stale,
}

/// <summary>Which datasets to show.</summary>
public enum DatasetFilter
{
    /// <summary>
    /// The filter values match Freshness by name, except Ageing, which has no filter of its own.
    /// </summary>
    All,
    Fresh,
    Stale,
}
