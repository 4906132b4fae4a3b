using System.Runtime.CompilerServices;

namespace Ixrito.Persistence;

/// <summary>
/// What a service database ended up called, and why. A module reports this on
/// startup, so that finding out which database you are reading is one line of
/// output rather than an investigation: <c>dev-orders (from IXRITO_ORDERS_DB)</c>
/// singles a module out, where a bare <c>dev-orders</c> does not.
/// </summary>
public sealed partial record DatabaseSelection(string Module, string Name, DatabaseNameSource Source)
{
    /// <summary>Whether anything was configured at all, as opposed to the bare default.</summary>
    /// <remarks>A module whose database was defaulted probably wanted to be asked to say which.</remarks>
    public bool WasChosen => Source is not DatabaseNameSource.Default;

    /// <summary>Resolves the configured name for a module and records where it came from.</summary>
    public static DatabaseSelection For(string module)
    {
        // The success flag is discarded because a defaulted name is still recorded; Source, read
        // by WasChosen, is what tells a default from a configured one.
        _ = DocumentDatabaseName.TryResolve(module, out var name, out var source);
        // Product and environment are captured here, at resolution, so Describe reports what was
        // in force now rather than re-reading settings later.
        return new DatabaseSelection(module, name, source).WithNaming();
    }
}
