using Ixrito.Application;

namespace Ixrito.Administration.Storage;

/// <summary>
/// Administration's boot-time database setup (SPEC-022). Ixrito is
/// stateless — the data lives in the customer's MongoDB — so there is no
/// schema or indexes to ensure and no operator seed; both are intentional
/// no-ops.
/// </summary>
public sealed class AdministrationBoot : IModuleBoot
{
    /// <summary>
    /// The module id that ties this boot step to its database selection; it matches
    /// AdministrationStorageRegistration.Module.
    /// </summary>
    public string Module => "administration";
    /// <summary>
    /// Both steps complete at once, so boot never waits on or fails in this module.
    /// </summary>
    public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SeedAsync(CancellationToken ct = default) => Task.CompletedTask;
}
