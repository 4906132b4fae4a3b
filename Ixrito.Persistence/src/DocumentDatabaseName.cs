namespace Ixrito.Persistence;

/// <summary>
/// Which database a module's stores open, from the process environment: the module's own
/// variable (<c>IXRITO_{MODULE}_DB</c>), then a product name (<c>IXRITO_PRODUCT</c>, with
/// <c>IXRITO_ENVIRONMENT</c>), then the shared <c>IXRITO_DATABASE</c>, else a fixed default.
/// A product set overrules the shared variable.
/// </summary>
public static class DocumentDatabaseName
{
    private const string SharedVariable = "IXRITO_DATABASE";
    private const string ProductVariable = "IXRITO_PRODUCT";
    private const string EnvironmentVariable = "IXRITO_ENVIRONMENT";
    private const string ReferenceVariable = "IXRITO_REFERENCE_DATABASE";
    private const string DefaultPrefix = "ixrito_";

    /// <summary>The module's own variable: "drayage" reads <c>IXRITO_DRAYAGE_DB</c>.</summary>
    public static string EnvVarFor(string module)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        return $"IXRITO_{VariableKey(module)}_DB";
    }

    /// <summary>A module's name as it stands in its variables: "drayage" is DRAYAGE, "data-factory" DATA_FACTORY.</summary>
    internal static string VariableKey(string module) =>
        new(module.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_').ToArray());

    /// <summary>The product this process runs as, or null when none is set.</summary>
    public static string? Product() => Read(ProductVariable);

    /// <summary>The environment this process runs in, or null when none is set.</summary>
    public static string? EnvironmentName() => Read(EnvironmentVariable);

    /// <summary>True when <c>IXRITO_DATABASE</c> is set but a product overrules it.</summary>
    public static bool SharedVariableIgnored() => Product() is not null && Read(SharedVariable) is not null;

    /// <summary>The database <paramref name="module"/> opens.</summary>
    public static string Resolve(string module)
    {
        TryResolve(module, out var name, out _);
        return name;
    }

    /// <summary>
    /// Resolves the module's database and where the name came from; false when nothing was
    /// configured and the default name was taken.
    /// </summary>
    public static bool TryResolve(string module, out string name, out DatabaseNameSource source)
    {
        if (Read(EnvVarFor(module)) is { } own)
        {
            (name, source) = (own, DatabaseNameSource.PerModule);
        }
        else if (Product() is { } product)
        {
            (name, source) = (ProductName(product, module), DatabaseNameSource.Product);
        }
        else if (Read(SharedVariable) is { } shared)
        {
            (name, source) = (shared, DatabaseNameSource.Shared);
        }
        else
        {
            (name, source) = (DefaultPrefix + module, DatabaseNameSource.Default);
        }
        return source is not DatabaseNameSource.Default;
    }

    /// <summary>
    /// As <see cref="Resolve"/> but never bundled into the shared <c>IXRITO_DATABASE</c>: the
    /// module's own variable, then the product name, else the module's default.
    /// </summary>
    public static string ResolveUnbundled(string module) =>
        Read(EnvVarFor(module)) ?? (Product() is { } product ? ProductName(product, module) : DefaultPrefix + module);

    /// <summary>The database the reference data is loaded into once, and copied from.</summary>
    public static string ResolveReferenceMaster() => DefaultPrefix + "reference";

    /// <summary>
    /// The reference copy this process reads: <c>IXRITO_REFERENCE_DATABASE</c>, else the
    /// product's own copy, else the master itself.
    /// </summary>
    public static string ResolveReference() =>
        Read(ReferenceVariable) ?? (Product() is { } product ? ProductName(product, "reference") : ResolveReferenceMaster());

    // "shop" in "dev" names module "orders" shop_dev_orders; without an environment, shop_orders.
    private static string ProductName(string product, string module) =>
        EnvironmentName() is { } environment ? $"{product}_{environment}_{module}" : $"{product}_{module}";

    // An empty or blank variable counts as unset.
    private static string? Read(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
