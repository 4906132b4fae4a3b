/*
 * Holds one process-wide data source that a host sets once. Reading Current before it is set
 * throws, so callers can check IsConfigured first.
 */
using System.ComponentModel;

namespace Ixrito.Data;

public static class DataSources
{
    private static IDataSource? _current;

    [Description("The active business-data source; throws until a host configures the environment's data connection.")]
    public static IDataSource Current
    {
        get => _current ?? throw new InvalidOperationException(
            "No business-data source is configured. The environment's data connection must set DataSources.Current before app data is accessed.");
        // Assigning null throws, so once Current is set it can never return to the unset state.
        set => _current = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static bool IsConfigured => _current is not null;
}
