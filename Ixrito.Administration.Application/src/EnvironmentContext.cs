namespace Ixrito.Administration.Application;

/// <summary>
/// Which environment the administrator is working on. The one they last chose is remembered and
/// taken again when it is offered and nothing is chosen yet.
/// </summary>
public sealed class EnvironmentContext
{
    private IEnvironmentMemory memory;

    public EnvironmentContext(IEnvironmentMemory memory)
    {
        this.memory = memory;
        Available = [];
    }

    /// <summary>What the account can work against, which may be nothing.</summary>
    public IReadOnlyList<AdminEnvironment> Available { get; private set; }

    /// <summary>What is chosen now, which is nothing until an environment is chosen.</summary>
    public AdminEnvironment? Current { get; private set; }

    /// <summary>Raised when the chosen environment changes — choosing a new one, or clearing one that has gone.</summary>
    public event Action<AdminEnvironment?>? Changed;

    /// <summary>
    /// Says what the account can work against. The one chosen before is carried on when it is
    /// still there and cleared when it is not; with nothing chosen, the one remembered from last
    /// time is taken when it is offered.
    /// </summary>
    public void Offer(IReadOnlyList<AdminEnvironment> environments)
    {
        ArgumentNullException.ThrowIfNull(environments);

        // This is replaced first so that Choose only accepts entries from the newest offer.
        Available = environments;

        var chosen = Current;
        // An empty list makes All true, so an empty offer clears whatever was chosen.
        if (chosen is not null && environments.All(e => e.Id != chosen.Id))
        {
            // The chosen one is no longer offered, so nothing is held.
            Set(null);
            // Clearing leaves the remembered Id in memory, so a later offer that brings it back
            // restores it.
            return;
        }

        if (chosen is not null)
        {
            // The same thing may have come back with a different rule on it, and the newer one is
            // the one that holds.
            Current = environments.First(e => e.Id == chosen.Id);
            return;
        }

        var last = memory.LastEnvironmentId;
        if (last is not null && environments.FirstOrDefault(e => e.Id == last) is { } remembered)
        {
            // Set is used here rather than Choose, because memory already holds this Id.
            Set(remembered);
        }
    }

    /// <summary>Chooses what the administrator is working on and remembers it. True when the environment was one that could be chosen.</summary>
    public bool Choose(string environmentId)
    {
        var environment = Available.FirstOrDefault(e => e.Id == environmentId);
        if (environment is null)
        {
            return false;
        }

        memory.LastEnvironmentId = environment.Id;
        Set(environment);
        return true;
    }

    /// <summary>The environment's name together with the label of its type.</summary>
    public static string Label(AdminEnvironment environment) =>
        environment.Name + " · " + EnvironmentsService.Label(environment.Type);

    private void Set(AdminEnvironment? environment)
    {
        // Environments count as the same by Id alone, so a null-to-null call raises nothing. Offer
        // relies on this and replaces a renewed entry by assigning Current directly.
        if (Current?.Id == environment?.Id)
        {
            return;
        }

        Current = environment;
        Changed?.Invoke(environment);
    }
}
