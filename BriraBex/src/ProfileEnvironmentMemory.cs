using Ixrito.Administration.Application;

namespace BriraBex.Application;

/// <summary>The environment Administration last had open, kept in the profile's host settings.</summary>
public sealed class ProfileEnvironmentMemory(IHostSettingsStore settings) : IEnvironmentMemory
{
    private readonly IHostSettingsStore _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public string? LastEnvironmentId
    {
        get => _settings.Get(HostSettingKeys.LastEnvironment);
        set => _settings.Set(HostSettingKeys.LastEnvironment, value);
    }
}
