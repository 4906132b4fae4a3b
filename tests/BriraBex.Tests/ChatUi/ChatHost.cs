using System.Net;
using BriraBex.Tests.Start;
using Ixrito;
using Ixrito.Chat;
using Ixrito.Chat.Composition;
using Ixrito.Chat.OpenAI;
using Ixrito.Chat.Storage;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.ChatUi;

/// <summary>
/// Chat composed as 001's DrayageModules.Chat registers it (AddChatModule over a data folder of its own, no remote
/// store), the model server stand-in (stubs/ModelServer) answering in this process on a free loopback port that
/// IXRITO_CHAT_ENDPOINT names, and the hosted module's shell drawn off screen in a scene.
/// </summary>
internal sealed class ChatHost : IDisposable
{
    private const int Width = 1280, Height = 800;
    private readonly HttpListener _listener = new();
    private readonly EnvironmentScope _environment = new();
    private readonly ServiceProvider _services;
    private readonly string _dataDir = Directory.CreateTempSubdirectory("chat").FullName;
    private int _completions;

    public ChatHost()
    {
        var port = Communications.CommsHost.ClosedPort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        var served = new ModelServer.Options(port, ["stand-in"], "nomic-embed-text", 5);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (context.Request.Url!.AbsolutePath.EndsWith("/chat/completions")) Interlocked.Increment(ref _completions);
                _ = ModelServer.Http.HandleAsync(context, served);
            }
        });
        _environment.Set(Spark.EndpointVariable, $"http://127.0.0.1:{port}/v1");

        var services = new ServiceCollection();
        ChatModuleRegistration.AddChatModule(services, new ChatAppOptions([], _dataDir, false));
        _services = services.BuildServiceProvider();
        Module = Assert.IsType<ChatHostedModule>(Assert.Single(_services.GetServices<IHostedModule>()));
        Module.Shell.Bounds = SKRect.Create(0, 0, Width, Height);
        Scene = new UiScene { Root = Module.Shell, Dispatcher = Module.App.Dispatcher };
        var load = Module.LoadAsync();
        Until(() => load.IsCompleted);
        // A new pane lists the account's models and takes the first.
        Until(() => Bench.ActivePane.Model == "stand-in");
    }

    public ChatHostedModule Module { get; }
    public UiScene Scene { get; }
    public ChatAppShell Shell => Module.App.Shell;
    public ChatWorkbench Bench => Shell.Bench;
    public IChatStore Store => _services.GetRequiredService<IChatStore>();

    public IReadOnlyList<ChatSessionHeader> Sessions => Store.ListSessionsAsync().GetAwaiter().GetResult();
    public IReadOnlyList<ChatAgentData> Agents => Store.ListAgentsAsync().GetAwaiter().GetResult();

    /// <summary>Chat completion requests the model server has had.</summary>
    public int Completions => Volatile.Read(ref _completions);

    /// <summary>Draws frames (which drains the dispatcher and the panes' streams) until <paramref name="done"/>.</summary>
    public void Until(Func<bool> done)
    {
        for (var i = 0; i < 500; i++)
        {
            SceneDriver.Render(Scene, Width, Height);
            if (done()) return;
            Thread.Sleep(20);
        }
        throw new TimeoutException("The chat never reached the expected state.");
    }

    public void Click(UiElement element)
    {
        SceneDriver.Render(Scene, Width, Height);
        SceneDriver.Click(Scene, element);
        SceneDriver.Render(Scene, Width, Height);
    }

    /// <summary>Clicks into <paramref name="field"/> and types <paramref name="text"/>, then Enter when asked.</summary>
    public void Type(UiElement field, string text, bool enter = false)
    {
        Click(field);
        foreach (var c in text) Scene.TextInput(c);
        if (enter) Scene.KeyDown(new KeyEvent(Key.Enter, KeyModifiers.None));
        SceneDriver.Render(Scene, Width, Height);
    }

    /// <summary>Clicks the rail's destination named <paramref name="text"/>.</summary>
    public void Navigate(string text)
    {
        var nav = Shell.Nav;
        Click(nav.Children[(nav.ShowModeToggle ? 1 : 0) + nav.Items.FindIndex(i => i.Text == text)]);
    }

    public void Dispose()
    {
        // As the program does on exit: the app's toolset stops its scheduler loop.
        Module.App.Toolset.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _listener.Stop();
        _services.Dispose();
        _environment.Dispose();
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }
}
