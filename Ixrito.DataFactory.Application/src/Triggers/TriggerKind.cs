namespace Ixrito.DataFactory.Application.Triggers;

/// <summary>Which of the four kinds a trigger is.</summary>
public enum TriggerKind
{
    /// <summary>
    /// Manual is the last member, so a default TriggerKind is Schedule.
    /// </summary>
    Schedule,

    Tumbling,

    ChangeFeed,

    Manual,

    /// <summary>The Triggers screen's name for <see cref="ChangeFeed"/>.</summary>
    Event = ChangeFeed,
}
