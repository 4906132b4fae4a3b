using Ixrito.Persistence;

namespace Ixrito.Accounting.Storage;

/// <summary>The one place that refuses to come apart. Which is the point of having one.</summary>
public static class OneLedger
{
    /// <summary>
    /// The refusal in words, or <c>null</c> when every environment keeps its own ledger.
    /// Two members of a product then agreeing on the <em>connection string</em> is not the
    /// ledger being shared: they may point at different clusters outright, and when they don't
    /// the documents are fenced out of each other by nothing but convention.
    /// </summary>
    public static string? Refusal(string database)
    {
        // A missing product or environment scope disables the check entirely, so an unscoped host
        // may open any database name.
        var product = DocumentDatabaseName.Product();
        var environment = DocumentDatabaseName.EnvironmentName();
        if (product is null || environment is null) return null; // no product scope configured

        // The comparison is ordinal, so a name differing only in case from the resolved one is
        // refused.
        var canonical = DocumentDatabaseName.Resolve("accounting");
        return string.Equals(database, canonical, StringComparison.Ordinal) ? null : $"Accounting was asked to open '{database}', but {product}'s {environment} environment keeps its ledger in '{canonical}'. One ledger per environment.";
    }
}
