/*
 * Checks the order in which database names and connection strings are taken from process variables
 * and from files under HOME. The class sits in the non-parallel collection because it changes
 * process-wide variables. Each test starts from a scope that clears the variables and restores
 * them on dispose.
 */
using Ixrito.Persistence;

namespace BriraBex.Tests.Start;

[Collection("process environment")]
public sealed class PersistenceTests
{
    /// <summary>
    /// Clears the module, shared, product, environment and reference variables that the name rules
    /// read.
    /// </summary>
    private static EnvironmentScope Clean() => new EnvironmentScope()
        .Set("IXRITO_ORDERS_DB", null).Set("IXRITO_DATABASE", null).Set("IXRITO_PRODUCT", null)
        .Set("IXRITO_ENVIRONMENT", null).Set("IXRITO_REFERENCE_DATABASE", null);

    [Fact]
    public void Database_name_takes_module_variable_then_product_then_shared_then_default()
    {
        using var env = Clean();
        // With nothing set, TryResolve returns false yet still hands back the default
        // "ixrito_orders".
        Assert.False(DocumentDatabaseName.TryResolve("orders", out var name, out var source));
        Assert.Equal(("ixrito_orders", DatabaseNameSource.Default), (name, source));

        env.Set("IXRITO_DATABASE", "shared");
        // The shared variable alone is used as given.
        Assert.Equal(("shared", DatabaseNameSource.Shared), (DatabaseSelection.For("orders").Name, DatabaseSelection.For("orders").Source));

        env.Set("IXRITO_PRODUCT", "shop").Set("IXRITO_ENVIRONMENT", "dev");
        var product = DatabaseSelection.For("orders");
        // Product "shop" with environment "dev" gives "shop_dev_orders", and Describe notes that
        // the shared variable, still set, was ignored.
        Assert.Equal(("shop_dev_orders", DatabaseNameSource.Product), (product.Name, product.Source));
        Assert.EndsWith("IXRITO_DATABASE ignored: product set", product.Describe());
        // The unbundled name never takes the shared variable.
        env.Set("IXRITO_PRODUCT", null);
        // IXRITO_DATABASE is still "shared" here, yet the unbundled name falls back to the
        // default.
        Assert.Equal("ixrito_orders", DocumentDatabaseName.ResolveUnbundled("orders"));

        env.Set("IXRITO_ORDERS_DB", "mine");
        // The module's own variable wins over product, shared and default.
        Assert.Equal("mine", DocumentDatabaseName.Resolve("orders"));
        Assert.Contains("from IXRITO_ORDERS_DB", DatabaseSelection.For("orders").Describe());
    }

    [Fact]
    public void Reference_copy_is_the_master_unless_a_product_or_variable_names_another()
    {
        using var env = Clean();
        // With nothing set, the reference copy is the master itself.
        Assert.Equal(DocumentDatabaseName.ResolveReferenceMaster(), DocumentDatabaseName.ResolveReference());
        env.Set("IXRITO_PRODUCT", "shop");
        // Product "shop" gives "shop_reference", and an explicit reference variable then overrides
        // it.
        Assert.Equal("shop_reference", DocumentDatabaseName.ResolveReference());
        env.Set("IXRITO_REFERENCE_DATABASE", "refcopy");
        Assert.Equal("refcopy", DocumentDatabaseName.ResolveReference());
    }

    [Fact]
    public void Connection_takes_module_variable_then_module_file_then_shared_file()
    {
        var home = Directory.CreateTempSubdirectory("conn").FullName;
        // HOME points at a fresh temp folder, so no connection file exists yet and Resolve returns
        // null.
        using var env = new EnvironmentScope().Set("HOME", home).Set("IXRITO_CHAT_MONGO", null);
        Assert.Null(DocumentConnection.Resolve("chat"));

        Directory.CreateDirectory(Path.GetDirectoryName(DocumentConnection.SharedFile)!);
        File.WriteAllText(DocumentConnection.SharedFile, "mongodb://shared\n");
        // The trailing newline in the file is trimmed.
        Assert.Equal("mongodb://shared", DocumentConnection.Resolve("chat"));

        Directory.CreateDirectory(Path.Combine(home, ".ixrito", "chat"));
        File.WriteAllText(Path.Combine(home, ".ixrito", "chat", "connection"), "  ");
        // A whitespace-only module file is passed over, so the shared file still supplies the
        // connection.
        Assert.Equal("mongodb://shared", DocumentConnection.Resolve("chat"));
        File.WriteAllText(Path.Combine(home, ".ixrito", "chat", "connection"), "mongodb://chat");
        Assert.Equal("mongodb://chat", DocumentConnection.Resolve("chat"));

        env.Set("IXRITO_CHAT_MONGO", "mongodb://variable");
        // The module variable wins over both files.
        Assert.Equal("mongodb://variable", DocumentConnection.Resolve("chat"));
    }
}
