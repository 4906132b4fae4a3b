namespace Ixrito.Settings;

/// <summary>
/// A module's part in the host's settings: the module registers its setting definitions
/// into the one shared schema, and the host's Settings surface draws them.
/// </summary>
public interface ISettingsContributor
{
    /// <summary>The module name; every id it registers starts with it.</summary>
    string Module { get; }

    /// <summary>Registers the module's settings.</summary>
    void Contribute(SettingsSchema schema);
}
