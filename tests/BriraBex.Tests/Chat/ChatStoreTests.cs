/*
 * Drives the chat store and scheduling services end to end under a clock the test moves. A chat
 * recorded into the on-disk cache is renamed, synced to a MongoDB store, searched there, resumed
 * and deleted. Meanwhile NotedSync records which remote calls SessionService asked for. Schedules
 * are ticked by moving TestClock.Now, and Launcher records each run they start, so the tests can
 * count firings, skips and retries.
 */
using Ixrito.Chat;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace BriraBex.Tests.Chat;

/// <summary>
/// A TimeProvider whose time the test sets directly; Now is reported as UTC.
/// </summary>
internal sealed class TestClock(DateTime utc) : TimeProvider
{
    public DateTime Now { get; set; } = utc;
    public override DateTimeOffset GetUtcNow() => new(Now, TimeSpan.Zero);
}

/// <summary>The remote side of ISparkSync, noted rather than sent: ChatSync moves the data itself.</summary>
internal sealed class NotedSync : ISparkSync
{
    public readonly List<string> Noted = [];
    /// <summary>
    /// Calls are recorded under a lock on the list, and the agent and project deletes are not
    /// recorded at all.
    /// </summary>
    public Task SyncAsync(CancellationToken ct) { lock (Noted) Noted.Add("sync"); return Task.CompletedTask; }
    public Task DeleteAgentRemoteAsync(string agentId, CancellationToken ct) => Task.CompletedTask;
    public Task SaveSessionRemoteAsync(ChatSessionData session, CancellationToken ct) { lock (Noted) Noted.Add("save " + session.Title); return Task.CompletedTask; }
    public Task DeleteSessionRemoteAsync(string sessionId, CancellationToken ct) { lock (Noted) Noted.Add("delete " + sessionId); return Task.CompletedTask; }
    public Task DeleteProjectRemoteAsync(string projectId, CancellationToken ct) => Task.CompletedTask;
}

public sealed class ChatStoreTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    private static readonly DateTime Monday = new(2025, 3, 3, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task A_chat_is_saved_renamed_searched_synced_resumed_and_its_deletion_follows()
    {
        var folder = Directory.CreateTempSubdirectory("chat-cache").FullName;
        IChatStore local = new LocalChatCache(folder);
        IChatStore remote = new MongoChatStore(mongo.ConnectionString, MongoFixture.NewDatabase("chat"));
        var clock = new TestClock(Monday);
        var sync = new NotedSync();
        var sessions = new SessionService(local, sync, clock);

        // The recorder reads the shared clock through a delegate, so later changes to clock.Now
        // reach it.
        var lanes = new ChatSessionRecorder(local, () => clock.Now);
        await lanes.RecordAsync("qwen", [new(ChatRole.User, "Plan the Oakland lanes for Friday\nwith two trucks"),
            new(ChatRole.Assistant, "Three lanes leave the port before noon.")], default);
        clock.Now = clock.Now.AddMinutes(1);
        // A second recorder starts a separate chat one minute later, which is why the sync below
        // pushes two sessions.
        await new ChatSessionRecorder(local, () => clock.Now).RecordAsync("qwen", [new(ChatRole.User, "What is the fuel surcharge?")], default);
        var id = lanes.SessionId!;
        // The title is expected to be the first line of the first user message, without the text
        // after the line break.
        Assert.Equal("Plan the Oakland lanes for Friday", (await local.LoadSessionAsync(id))!.Title);

        clock.Now = clock.Now.AddMinutes(1);
        // The name is trimmed; a blank name and an unknown id both give null, and only the
        // successful rename is noted for remote saving.
        Assert.Equal("Oakland lanes", (await sessions.RenameAsync(id, "  Oakland lanes "))!.Title);
        Assert.Null(await sessions.RenameAsync(id, "  "));
        Assert.Null(await sessions.RenameAsync("no-such-chat", "Other"));
        Assert.Equal(["save Oakland lanes"], sync.Noted);

        Assert.Equal(2, (await ChatSync.SyncAsync(local, remote, default)).Pushed);
        Assert.Equal(["Oakland lanes"], (await ChatSearch.SearchSessionsAsync(remote, "oakland", default)).Select(h => h.Title));
        // Search matches message text regardless of case, and a blank query returns both chats.
        Assert.Equal([id], (await ChatSearch.SearchSessionsAsync(remote, "BEFORE NOON", default)).Select(h => h.Id));
        Assert.Equal(2, (await ChatSearch.SearchSessionsAsync(remote, " ", default)).Count);

        // After a restart the newest chat is resumed from the cache on disk.
        var resumed = await ChatSessionRecorder.LoadLatestAsync(new LocalChatCache(folder), default);
        // The renamed chat, last touched at 09:02, is newer than the other chat from 09:01, so it
        // is the one resumed, with its two messages.
        Assert.Equal(("Oakland lanes", 2), (resumed!.Title, resumed.Messages.Count));

        clock.Now = clock.Now.AddMinutes(1);
        await sessions.DeleteAsync(id);
        Assert.Equal("delete " + id, sync.Noted[^1]);
        Assert.Null(await local.LoadSessionAsync(id));
        // Syncing after the local delete removes the chat from the remote store too.
        await ChatSync.SyncAsync(local, remote, default);
        Assert.Null(await remote.LoadSessionAsync(id));
        Assert.Empty(await ChatSearch.SearchSessionsAsync(remote, "oakland", default));
    }

    private sealed class Launcher : IRunLauncher
    {
        public readonly List<string> Started = [];
        public Task<string> StartAsync(ChatScheduleData schedule, CancellationToken ct)
        {
            Started.Add(schedule.Id);
            // Run ids count up as run-1, then run-2, one per start.
            return Task.FromResult("run-" + Started.Count);
        }
    }

    [Fact]
    public async Task Schedules_refuse_approval_mode_fire_once_per_window_and_skip_a_late_window()
    {
        IChatStore store = new LocalChatCache(Directory.CreateTempSubdirectory("chat-cache").FullName);
        var clock = new TestClock(Monday);
        var launcher = new Launcher();
        var schedules = new ScheduleService(store, new NotedSync(), launcher, clock);

        // A schedule in manual interaction mode is refused, as is one with a blank prompt below,
        // and nothing is stored for either.
        var refused = await schedules.SaveAsync(new ScheduleDraft("s0", "dispatcher", "Watch", "Check lanes", ScheduleCadence.Hourly, ChatInteractionMode.Manual));
        Assert.False(refused.Ok);
        Assert.Contains("cannot ask for approval", refused.Refusal);
        Assert.False((await schedules.SaveAsync(new ScheduleDraft("s0", "dispatcher", "Watch", "  ", ScheduleCadence.Hourly, ChatInteractionMode.Auto))).Ok);
        Assert.Empty(await store.ListSchedulesAsync());

        var saved = await schedules.SaveAsync(new ScheduleDraft("s1", "dispatcher", " Hourly check ", "Check lanes", ScheduleCadence.Hourly, ChatInteractionMode.Auto));
        // The name is trimmed and the hourly cadence becomes a 60-minute interval.
        Assert.Equal(("Hourly check", 60), (saved.Saved!.Name, saved.Saved.IntervalMinutes));

        clock.Now = Monday.AddMinutes(59);
        // The first window opens at 10:00: nothing runs at 09:59, one run starts at 10:01, and a
        // second tick in the same window starts nothing.
        Assert.Equal(0, await schedules.TickAsync());
        clock.Now = Monday.AddMinutes(61);
        Assert.Equal(1, await schedules.TickAsync());
        Assert.Equal(0, await schedules.TickAsync());
        Assert.Equal(["s1"], launcher.Started);

        // The next window (11:00) is only seen at 11:10, past the five minutes' grace: skipped, not run.
        clock.Now = Monday.AddMinutes(130);
        // Both ticks at 11:10 start nothing, and the missed 11:00 window leaves exactly one skip
        // record, stamped 11:00.
        Assert.Equal(0, await schedules.TickAsync());
        Assert.Equal(0, await schedules.TickAsync());
        var skip = Assert.Single(await store.ListRunsAsync());
        Assert.True(ScheduleService.IsSkip(skip));
        Assert.Equal((Monday.AddHours(2), "skipped · the window was missed"), (skip.StartedUtc, skip.Verb));
        Assert.Equal(["s1"], launcher.Started);

        // Retrying the skip starts a run through the launcher, while an unknown run id starts
        // nothing.
        Assert.True((await schedules.RetryAsync(skip.Id)).Started);
        Assert.False((await schedules.RetryAsync("no-such-run")).Started);
        Assert.Equal(["s1", "s1"], launcher.Started);
    }

    [Fact]
    public void An_interval_schedule_idle_for_hours_runs_its_latest_window_within_the_grace()
    {
        var schedule = ChatScheduleData.Create("s1", "dispatcher", "Check lanes", Monday);
        // Three hours and one minute after creation, the decision names the latest window, 12:00.
        var decision = SchedulePolicy.Decide(schedule, Monday.AddHours(3).AddMinutes(1), null, isRunning: false);
        Assert.Equal(ScheduleDecision.Run(Monday.AddHours(3)), decision);
    }
}
