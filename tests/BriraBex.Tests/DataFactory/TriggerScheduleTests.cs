/*
 * Checks how TriggerSchedule reads recurrence text into fire times and windows. It also checks
 * that TriggerService.Refuse rejects text it cannot read, giving its reason, while the schedule
 * yields no fires for that text.
 */
using Ixrito.DataFactory.Application.Triggers;

namespace BriraBex.Tests.DataFactory;

public sealed class TriggerScheduleTests
{
    private static DateTimeOffset Utc(int day, int hour, int minute) => new(2030, 1, day, hour, minute, 0, TimeSpan.Zero);

    [Fact]
    public void Each_recurrence_reads_to_its_next_fires()
    {
        // 1 January 2030 is a Tuesday.
        var now = Utc(1, 10, 7);
        // At 10:07 on day 1 the 02:15 slot has passed, so the next one is 02:15 on day 2.
        Assert.Equal(Utc(2, 2, 15), TriggerSchedule.NextFire(TriggerKind.Schedule, "Daily 02:15 UTC", now));
        // Counting from Tuesday the 1st, Mon,Thu gives Thursday the 3rd, Monday the 7th and
        // Thursday the 10th.
        Assert.Equal([Utc(3, 6, 0), Utc(7, 6, 0), Utc(10, 6, 0)],
            TriggerSchedule.Upcoming(TriggerKind.Schedule, "Weekly Mon,Thu 06:00 UTC", now, 3));
        Assert.Equal(Utc(1, 10, 30), TriggerSchedule.NextFire(TriggerKind.Schedule, "Hourly :30", now));
        // Fifteen-minute steps fall on the quarter hour, so after 10:07 come 10:15 and 10:30.
        Assert.Equal([Utc(1, 10, 15), Utc(1, 10, 30)], TriggerSchedule.Upcoming(TriggerKind.Tumbling, "Every 15 minutes", now, 2));
        // At noon UTC that day's 09:00 London time has passed. The next fire is the following
        // day's 09:00, which is 08:00 UTC while London runs an hour ahead in summer.
        Assert.Equal(new DateTimeOffset(2030, 7, 1, 8, 0, 0, TimeSpan.Zero),
            TriggerSchedule.NextFire(TriggerKind.Schedule, "Daily 09:00 Europe/London", new DateTimeOffset(2030, 6, 30, 12, 0, 0, TimeSpan.Zero)));
        Assert.Null(TriggerSchedule.NextFire(TriggerKind.Manual, "Daily 02:15 UTC", now));

        // Two-hour slots fall on even hours, so the latest slot at or before 10:07 is 10:00.
        Assert.Equal(Utc(1, 10, 0), TriggerSchedule.LatestSlotAtOrBefore("Every 2 hours", now));
        // The window from 10:00 to 11:00 is still open at 10:07, so the latest closed one runs
        // from 9:00 to 10:00.
        var window = TriggerSchedule.LatestClosedWindow("Every 1 hour", now)!;
        Assert.Equal((Utc(1, 9, 0), Utc(1, 10, 0)), (window.Start, window.End));
        Assert.Equal("sales.orders", TriggerSchedule.WatchedDataset("on each write to Sales.Orders", ["sales", "sales.orders"]));
    }

    [Theory]
    [InlineData(TriggerKind.Schedule, "Daily 25:00 UTC", "is not a time of day")]
    [InlineData(TriggerKind.Schedule, "Weekly Funday 06:00", "is not a day of the week")]
    [InlineData(TriggerKind.Schedule, "Hourly :75", "an hour has minutes 0 to 59")]
    [InlineData(TriggerKind.Tumbling, "Every 0 minutes", "a step is at least 1")]
    [InlineData(TriggerKind.Schedule, "Daily 02:15 Mars/Olympus", "is not a time zone")]
    [InlineData(TriggerKind.Schedule, "now and then", "is not a recurrence the scheduler reads")]
    [InlineData(TriggerKind.ChangeFeed, " ", "Name the dataset")]
    public void A_trigger_the_scheduler_cannot_read_is_refused_with_its_reason(TriggerKind kind, string recurrence, string reason)
    {
        Assert.Contains(reason, TriggerService.Refuse(new TriggerSummary("t", kind, recurrence, true, ["p"], null)));
        Assert.Empty(TriggerSchedule.Upcoming(kind, recurrence, Utc(1, 0, 0), 1));
    }
}
