using Ixrito.Application;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Application;
using Ixrito.Chat.OpenAI;
using Ixrito.Chat.Storage;
using Ixrito.Workflows;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Chat.Composition;

internal static partial class ChatAppComposition
{
    /// <summary>How often the scheduler loop asks the schedules whether a run is due.</summary>
    private static readonly TimeSpan ScheduleTick = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Composes a running chat: the shell (the authored one when its document loads), the chat
    /// services from <paramref name="services"/>, the one wiring that joins them, and the
    /// scheduler loop. Runs on the thread that will render it, so the controls are made there.
    /// </summary>
    internal static async Task<ChatApp> BuildAsync(ChatAppOptions options, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(services);

        var dispatcher = services.GetService<FrameDispatcher>() ?? new FrameDispatcher();
        var chatDir = ChatAppOptions.ChatDirFor(options.DataDir);
        Directory.CreateDirectory(chatDir);
        var cache = services.GetRequiredService<IChatStore>();
        var settings = await cache.LoadSettingsAsync().ConfigureAwait(true) ?? new ChatSettingsData();
        var description = ChatShellDocument.TryDescribe(out var note);
        if (note != null) Console.Error.WriteLine(note);
        var shell = description is null ? new ChatAppShell() : new ChatAppShell(description);
        var spark = Spark.Options();
        var remote = services.GetService<IChatRemote>();

        var wiring = new AppWiring
        {
            // Agent mode runs against the chat's own model server unless the options name another.
            options = options.AgentEndpoint is null ? options with { AgentEndpoint = ModelEndpoint.From(spark) } : options,
            services = services,
            chatDir = chatDir,
            sparkUrl = spark.BaseUrl,
            skillsRoot = Path.Combine(chatDir, "skills"),
            cache = cache,
            remote = services.GetRequiredService<ISparkSync>(),
            remoteSync = services.GetRequiredService<ChatRemoteSync>(),
            chatRemote = remote,
            settings = settings,
            settingsService = services.GetRequiredService<SettingsService>(),
            sessionService = services.GetRequiredService<SessionService>(),
            agentService = services.GetRequiredService<AgentService>(),
            projectService = services.GetRequiredService<ProjectService>(),
            runService = services.GetRequiredService<RunService>(),
            runnerRegistry = services.GetRequiredService<RunnerRegistry>(),
            scheduleService = services.GetRequiredService<ScheduleService>(),
            maintenance = services.GetRequiredService<SettingsMaintenanceService>(),
            workflowService = services.GetRequiredService<WorkflowService>(),
            homeService = services.GetRequiredService<HomeService>(),
            clients = services.GetService<IModelClientFactory>() ?? new OpenAiModelClientFactory(),
            apiKeys = services.GetService<IApiKeyStore>(),
            toolAssembly = services.GetRequiredService<AgentToolAssembly>(),
            agentClients = services.GetService<IAgentChatClientFactory>(),
            motion = services.GetService<IMotionPreference>() ?? StillMotion.Instance,
            dictation = new DictationService(
                services.GetService<IAudioRecorder>() ?? NoMicrophone.Instance,
                services.GetService<ISpeechTranscriber>() ?? NoMicrophone.Instance),
            dispatcher = dispatcher,
            work = new PendingWork(e => Console.Error.WriteLine("chat: " + e.Message)),
            shell = shell,
            retrieve = remote is null ? null : remote.RetrieveAsync,
        };
        wiring.Compose();

        var scene = new UiScene { Dispatcher = dispatcher };
        return new ChatApp(scene, shell, wiring.work, chatDir, dispatcher, description?.Title ?? "Chat", wiring)
        {
            Reload = wiring.Reload,
        };
    }

    /// <summary>The motion preference when the host registers none: motion stays on.</summary>
    private sealed class StillMotion : IMotionPreference
    {
        public static readonly StillMotion Instance = new();
        public bool ReduceMotion => false;
    }

    /// <summary>
    /// The recorder and transcriber when the host registers none: a hold says there is no
    /// microphone (the dictation wiring shows that as its notice) instead of failing.
    /// </summary>
    private sealed class NoMicrophone : IAudioRecorder, ISpeechTranscriber
    {
        public static readonly NoMicrophone Instance = new();

        public void Start() =>
            throw new InvalidOperationException("Dictation is not available — no microphone is set up on this computer.");

        public AudioClip Stop() =>
            throw new InvalidOperationException("Dictation is not available — no microphone is set up on this computer.");

        public Task<string> TranscribeAsync(AudioClip clip, CancellationToken ct) => Task.FromResult("");
    }
}
