namespace Ixrito.Settings;

/// <summary>Which settings file a setting's value belongs to.</summary>
public enum SettingScope
{
    /// <summary>The module's own settings, kept where the module keeps its data.</summary>
    Local,
    /// <summary>The general settings every user of the installation shares.</summary>
    General,
    /// <summary>This machine's settings.</summary>
    Device,
    /// <summary>The signed-in user's settings.</summary>
    User,
}
