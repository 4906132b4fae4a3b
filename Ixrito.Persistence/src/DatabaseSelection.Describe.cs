/*
 * Turns a resolved selection into its one-line startup report, choosing the wording by Source and
 * reading only the recorded Module, Name, Product, Environment and SharedVariableIgnored values.
 * The fallback branch catches Default and any unlisted source, and prompts the operator to set the
 * product and environment variables.
 */
namespace Ixrito.Persistence;

public sealed partial record DatabaseSelection
{
    /// <summary>
    /// One line, as a module logs it on startup: which database it is reading or writing, and
    /// which mechanism decided that.
    /// </summary>
    public string Describe() => Source switch
    {
        DatabaseNameSource.PerModule =>
            $"{Module}: database {Name} (from {DocumentDatabaseName.EnvVarFor(Module)}{Naming()})",

        DatabaseNameSource.Shared =>
            $"{Module}: database {Name} (from IXRITO_DATABASE)",

        DatabaseNameSource.Product =>
            $"{Module}: database {Name} (product {Product}, " +
            (Environment is null ? "no environment set" : "environment " + Environment) + ")" +
            (SharedVariableIgnored
                ? "; IXRITO_DATABASE ignored: product set"
                : ""),

        DatabaseNameSource.CallerOverride =>
            $"{Module}: database {Name} (named by the caller)",

        _ => Module + ": database " + Name + " — nothing configured, so this name " +
             "is the same in every environment. Set IXRITO_PRODUCT" +
             " and IXRITO_ENVIRONMENT to place it deliberately.",
    };

    /// <summary>
    /// Adds the product, then the environment, only when Product is set. Product "shop" with
    /// Environment null gives ", product shop". A null Product gives "" even if Environment is set.
    /// </summary>
    private string Naming() => Product is null
        ? ""
        : $", product {Product}" + (Environment is null ? "" : $", environment {Environment}");
}
