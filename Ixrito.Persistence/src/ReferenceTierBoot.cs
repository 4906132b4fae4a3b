namespace Ixrito.Persistence;

using Ixrito.Application;
/// <summary>
/// The reference tier's boot: no schema of its own, and one seed step that copies the reference
/// collections from the master into the target.
/// </summary>
public sealed class ReferenceTierBoot(IReferenceTier tier, string master, string target, IReadOnlyCollection<string>? collections = null) : IModuleBoot
{
    public const string ModuleKey = "reference";
    /// <summary>
    /// The step name matches the module key, so its install row id is "reference/reference".
    /// </summary>
    public const string StepName = "reference";
    private readonly IReferenceTier _tier = tier;
    private readonly string _master = master;
    private readonly string _target = target;
    private readonly IReadOnlyCollection<string>? _collections = collections;

    public string Module => ModuleKey;

    public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <remarks>A host whose master is its target has nothing to copy and says so — Nothing, not a failure.</remarks>
    public IReadOnlyList<SeedStep> SeedSteps => [new SeedStep(StepName, async ct => string.Equals(_master, _target, StringComparison.Ordinal) ? SeedReport.Nothing : (await _tier.CopyFromMasterAsync(_master, _target, _collections, ct).ConfigureAwait(false)).ToSeedReport(), ValidateOnOpen: false)];
}
