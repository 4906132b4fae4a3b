using System.Diagnostics;
using BriraBex.Tests.Start;
using Ixrito;
using Ixrito.Chat;
using Ixrito.Chat.Application;
using Ixrito.Chat.Composition;
using Ixrito.Chat.OpenAI;
using Ixrito.Chat.Storage;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.ChatUi;

/// <summary>
/// Chat composed as 001's DrayageModules.Chat registers it (AddChatModule over a data folder of its own, with no remote
/// store, or with its MongoDB storage in a database of its own when a connection is given), the model server stand-in (stubs/ModelServer, its built program) on a free loopback port that
/// IXRITO_CHAT_ENDPOINT names, and the hosted module's shell drawn off screen in a scene.
/// </summary>
internal sealed class ChatHost : IDisposable
{
    private const int Width = 1280, Height = 800;
    private readonly Process _server;
    private readonly EnvironmentScope _environment = new();
    private readonly ServiceProvider _services;
    private readonly string _dataDir = Directory.CreateTempSubdirectory("chat").FullName;
    private int _completions;

    public ChatHost(string? mongo = null)
    {
        var port = Communications.CommsHost.ClosedPort();
        _server = StartServer(port);
        _environment.Set(Spark.EndpointVariable, $"http://127.0.0.1:{port}/v1");

        var services = new ServiceCollection();
        ChatModuleRegistration.AddChatModule(services, new ChatAppOptions([], _dataDir, mongo is not null));
        if (mongo is not null)
        {
            _environment.Set(DocumentConnection.EnvVarFor("chat"), mongo).Set(DocumentDatabaseName.EnvVarFor("chat"), MongoFixture.NewDatabase("chat"));
            ChatStorageRegistration.AddChatStorage(services);
        }
        _services = services.BuildServiceProvider();
        try
        {
            Module = Assert.IsType<ChatHostedModule>(Assert.Single(_services.GetServices<IHostedModule>()));
            Module.Shell.Bounds = SKRect.Create(0, 0, Width, Height);
            Scene = new UiScene { Root = Module.Shell, Dispatcher = Module.App.Dispatcher };
            var load = Module.LoadAsync();
            Until(() => load.IsCompleted);
            // A new pane lists the account's models and takes the first.
            Until(() => Bench.ActivePane.Model == "stand-in");
        }
        catch
        {
            Stop();
            throw;
        }
    }

    public ChatHostedModule Module { get; }
    public UiScene Scene { get; }
    public ChatAppShell Shell => Module.App.Shell;
    public ChatWorkbench Bench => Shell.Bench;
    public IChatStore Store => _services.GetRequiredService<IChatStore>();
    public IChatStore RemoteStore => _services.GetRequiredService<IChatRemote>().OpenStore()!;

    public IReadOnlyList<ChatSessionHeader> Sessions => Store.ListSessionsAsync().GetAwaiter().GetResult();
    public IReadOnlyList<ChatAgentData> Agents => Store.ListAgentsAsync().GetAwaiter().GetResult();

    /// <summary>Chat completion requests the model server has had.</summary>
    public int Completions => Volatile.Read(ref _completions);

    /// <summary>The stand-in from its build next to this one (the solution builds it), counting the chats it answers.</summary>
    private Process StartServer(int port)
    {
        var bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var (framework, configuration) = (Path.GetFileName(bin), Path.GetFileName(Path.GetDirectoryName(bin)));
        var root = bin;
        while (!File.Exists(Path.Combine(root, "BriraBex.slnx"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs", "ModelServer", "bin", configuration!, framework, "model-server-standin.dll");
        Assert.True(File.Exists(dll), $"{dll} is not built: build the solution (dotnet build BriraBex.slnx).");
        var server = new Process { StartInfo = new ProcessStartInfo("dotnet", [dll, "--port", port.ToString(), "--delay-ms", "5"]) { RedirectStandardOutput = true } };
        var listening = new ManualResetEventSlim();
        server.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("listening on") == true) listening.Set();
            if (e.Data?.StartsWith("[model-server] chat ") == true) Interlocked.Increment(ref _completions);
        };
        server.Start();
        server.BeginOutputReadLine();
        Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "The model server stand-in did not start.");
        return server;
    }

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
        Stop();
    }

    private void Stop()
    {
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
        _services.Dispose();
        _environment.Dispose();
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }
}
