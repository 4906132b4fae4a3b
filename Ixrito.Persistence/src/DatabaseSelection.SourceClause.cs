namespace Ixrito.Persistence;

public sealed partial record DatabaseSelection
{
    /// <summary>
    /// The product and environment in force when this was resolved, and whether a shared
    /// variable was overruled by the switch — all recorded here so that <see cref="Describe"/>
    /// can remain a pure reader with nothing left to be re-derived.
    /// </summary>
    public string? Product { get; init; }

    /// <inheritdoc cref="Product"/>
    public string? Environment { get; init; }

    /// <inheritdoc cref="Product"/>
    public bool SharedVariableIgnored { get; init; }

    /// <summary>
    /// Environment is recorded only when a product is set, so a description never shows an
    /// environment without its product.
    /// </summary>
    public DatabaseSelection WithNaming() => this with
    {
        Product = DocumentDatabaseName.Product(),
        Environment = DocumentDatabaseName.Product() is null ? null : DocumentDatabaseName.EnvironmentName(),
        SharedVariableIgnored = DocumentDatabaseName.SharedVariableIgnored(),
    };
}
