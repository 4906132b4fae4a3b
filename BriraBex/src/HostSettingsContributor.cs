using BriraBex.Application;
using Ixrito.Settings;

namespace BriraBex;

/// <summary>The host's own settings on the Settings page: the profile's environment and its data
/// service. Both are kept in the profile's host-settings.json, which refuses what it cannot use.</summary>
public sealed class HostSettingsContributor : ISettingsContributor
{
    public const string Category = "Profile";

    public string Module => HostKeys.Host;

    public void Contribute(SettingsSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        schema.Register(new SettingDefinition
        {
            Id = HostSettingKeys.Environment, Kind = SettingKind.Text, Label = "Environment", Default = "",
            Category = Category, Scope = SettingScope.Device,
            Description = "The environment this profile's stores and names belong to: lower-case letters and digits. " +
                "Set once; another environment needs another profile (--data-dir).",
        });
        schema.Register(new SettingDefinition
        {
            Id = HostSettingKeys.DataApiUrl, Kind = SettingKind.Text, Label = "Data service URL", Default = "",
            Category = Category, Scope = SettingScope.Device,
            Description = "The data service drayage relays through instead of opening its store: https, or http on this machine. " +
                "Needs a signin.json in the profile and an environment. Read at the next start.",
        });
    }
}
