using Ixrito.Chat.Application;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Chat as a selectable hosted module. It owns the exact UI a hosted Chat instance shows.
/// </summary>
public sealed class ChatHostedModule : IHostedModule
{
    private readonly ChatApp _app;

    /// <summary>
    /// Only reached through the public constructor, which composes the app first, so _app is always
    /// a fully built ChatApp.
    /// </summary>
    private ChatHostedModule(ChatApp app, ChatAppOptions options)
    {
        _app = app;
        Options = options;
    }

    /// <summary>The options the app composes against.</summary>
    public ChatAppOptions Options { get; }

    /// <summary>Synchronous construction: composes on the single-threaded pump and wraps
    /// the result.</summary>
    public ChatHostedModule(IServiceProvider services, ChatAppOptions options)
        : this(Compose(options ?? throw new ArgumentNullException(nameof(options)), services), options) { }

    /// <summary>Builds the app on the single-threaded pump and waits for the result.</summary>
    private static ChatApp Compose(ChatAppOptions options, IServiceProvider services)
        => SingleThreadedPump.Run(() => ChatAppComposition.BuildAsync(options, services));

    /// <summary>Stable key.</summary>
    public string Key => "chat";

    /// <summary>The module's label.</summary>
    public string Label => "Chat";

    /// <summary>The rail's collapsed glyph.</summary>
    public IconGlyph Glyph => IconGlyph.Bubble;

    /// <summary>The content root.</summary>
    public ModuleShell Shell => _app.Shell;

    /// <summary>The live app.</summary>
    public ChatApp App => _app;

    /// <summary>Module-entry lifecycle: frame-switch to the UI thread, then reload.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Everything after this await runs on the app's dispatcher, whatever thread called
        // LoadAsync.
        await Ixrito.FrameSwitch.SwitchTo(_app.Dispatcher);
        // The cancellation check comes after the switch, so a cancellation that arrives while
        // waiting for the UI thread still stops the reload, and Reload only ever runs on the
        // dispatcher's thread.
        ct.ThrowIfCancellationRequested();
        _app.Reload();
    }
}
