namespace Ixrito.Application;

/// <summary>One module's async seed method under its key.</summary>
public sealed record ModuleLoad(string Key, Func<CancellationToken, Task> LoadAsync);

/// <summary>Options for one bootstrap run.</summary>
public sealed record BootOptions(
    IInstallRecord Installs,
    bool Reseed        = false,
    Action<IReadOnlyList<ModuleSeed>>? Seeded        = null,
    TimeProvider? Clock = null,
    TimeSpan? SchemaTimeout = null);
