namespace BriraBex.Application;

/// <summary>A profile's host settings: text values under dotted keys (<see cref="HostSettingKeys"/>).</summary>
public interface IHostSettingsStore
{
    /// <summary>The value stored under <paramref name="key"/>, or null when there is none.</summary>
    string? Get(string key);

    /// <summary>Stores <paramref name="value"/>; a blank value removes the key. A value the store refuses
    /// throws <see cref="ArgumentException"/> or <see cref="InvalidOperationException"/>.</summary>
    void Set(string key, string? value);
}
