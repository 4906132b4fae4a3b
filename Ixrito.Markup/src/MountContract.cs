namespace Ixrito.Markup;

/// <summary>A pattern-mount's published contract: its name, one-line description, the inputs it
/// takes, the outputs it writes and the events it raises.</summary>
public sealed record MountContract(
    string Name,
    string Description,
    IReadOnlyList<MountParameter> Inputs,
    IReadOnlyList<MountParameter> Outputs,
    IReadOnlyList<string> Events);

/// <summary>One mount parameter: its name and its <see cref="ParameterTypes"/> type.</summary>
public sealed record MountParameter(string Name, string Type);
