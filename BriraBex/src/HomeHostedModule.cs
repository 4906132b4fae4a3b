using Ixrito;

namespace BriraBex;

/// <summary>The home app as a hosted module: one rail row over its own shell.</summary>
public sealed class HomeHostedModule : IHostedModule
{
    public HomeHostedModule(HomeShell home)
    {
        // The module's key, label and glyph are fixed; only its shell varies.
        Shell = home ?? throw new ArgumentNullException(nameof(home));
    }

    /// <inheritdoc />
    public string Key => "home";

    /// <inheritdoc />
    public string Label => "Home";

    /// <inheritdoc />
    public IconGlyph Glyph => IconGlyph.Home;

    /// <inheritdoc />
    public ModuleShell Shell { get; }

    /// <inheritdoc />
    public Task LoadAsync(CancellationToken ct) => Task.CompletedTask;
}
