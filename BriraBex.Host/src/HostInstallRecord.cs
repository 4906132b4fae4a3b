using Ixrito.Application;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex;

/// <summary>
/// The host's install record: the names it composes resolve to a database through THIS
/// profile's selections, and the byte at that database's endpoint is the module's own
/// <see cref="MongoInstallRecord"/>. A module with no database selection answers NO database
/// — no record anywhere — which is what a module with a seed set but no version store writes
/// against (OPERATING.md VER-8).
/// </summary>
public sealed class HostInstallRecord : IInstallRecord
{
    /// <summary>
    /// Resolved per call, so DatabaseFor sees every DatabaseSelection registered in the built
    /// provider.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Func<string, string?> _connectionFor;

    /// <summary><c>connectionFor</c> is keyed by the module's OWN name — what the loud settings
    /// page promises and what one Mongo holding two modules' stores means.</summary>
    public HostInstallRecord(IServiceProvider services, Func<string, string?> connectionFor)
    {
        _services = services;
        _connectionFor = connectionFor;
    }

    /// <summary>
    /// No connection or no database answers "never installed" instead of throwing.
    /// </summary>
    public Task<InstallMark?> ReadAsync(string module, CancellationToken ct = default) =>
        For(module) is { } record ? record.ReadAsync(module, ct) : Task.FromResult<InstallMark?>(null);

    public Task<bool> WriteAsync(InstallMark mark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);
        // False when nothing is aimed at, so the caller learns the mark was not stored.
        return For(mark.Module) is { } record ? record.WriteAsync(mark, ct) : Task.FromResult(false);
    }

    /// <summary>
    /// Always true here, even though a module with no database reads an empty step list and drops
    /// step writes.
    /// </summary>
    public bool KeepsSteps => true;

    public Task<IReadOnlyList<InstallMark>> ReadStepsAsync(string module, CancellationToken ct = default) =>
        For(module) is { } record
            ? record.ReadStepsAsync(module, ct)
            : Task.FromResult<IReadOnlyList<InstallMark>>(Array.Empty<InstallMark>());

    public Task<bool> WriteStepAsync(InstallMark mark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mark);
        return For(mark.Module) is { } record ? record.WriteStepAsync(mark, ct) : Task.FromResult(false);
    }

    /// <summary>The database this composition's module is aimed at — <c>null</c> when its
    /// composition selected none (a module that holds versions and nothing else).</summary>
    public string? DatabaseFor(string module) =>
        _services.GetServices<DatabaseSelection>().LastOrDefault(s => s.Module == module)?.Name;

    private MongoInstallRecord? For(string module)
    {
        var connection = _connectionFor(module);
        var database = DatabaseFor(module);
        // A new record per call, aimed at one database only; an empty connection or database name
        // counts as none.
        return string.IsNullOrEmpty(connection) || string.IsNullOrEmpty(database)
            ? null
            : new MongoInstallRecord(connection, _ => database);
    }
}
