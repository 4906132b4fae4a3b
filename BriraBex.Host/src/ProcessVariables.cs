/*
 * Bundles a getter and a setter for named string variables into one value.
 */
namespace BriraBex;

public sealed record ProcessVariables(Func<string, string?> Get, Action<string, string?> Set)
{
    /// <summary>
    /// Shared instance bound to the current process's environment; setting a null value removes
    /// that variable.
    /// </summary>
    public static ProcessVariables Environment { get; } = new ProcessVariables(
        System.Environment.GetEnvironmentVariable,
        (name, value) => System.Environment.SetEnvironmentVariable(name, value)
    );
}
