/*
 * Keeps a profile's host settings as a flat string-to-string map. The map is read once from a JSON
 * file in the data directory and then served from memory under a lock. Each Set validates the
 * environment and platform-address keys, updates the map, and rewrites the whole file. A missing
 * or unreadable file starts an empty map instead of failing.
 */
using System.Text.Json;
using BriraBex.Application;

namespace BriraBex;

/// <summary>
/// The ONE outer-settings store of a profile — what every opener of its folder reads, and
/// (same file, same rung) what the service reads for its own data dir.
/// </summary>
public sealed class ProfileHostSettings : IHostSettingsStore
{
    public const string FileName = "host-settings.json";

    /// <summary>
    /// Serialises Get and Set, so that one Set's validation, update and file write run as a single
    /// step.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values;

    private ProfileHostSettings(string path, Dictionary<string, string> values)
    {
        Path = path;
        _values = values;
    }

    public string Path { get; }

    public static ProfileHostSettings For(DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var path = System.IO.Path.Combine(options.DataDir, FileName);
        return new ProfileHostSettings(path, Read(path));
    }

    public string? Get(string key)
    {
        lock (_gate) return _values.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_gate)
        {
            // Validation runs before the map changes, so a rejected value leaves both the map and
            // the file untouched.
            if (key == "host.environment")
                GuardEnvironment(_values.TryGetValue(key, out var current) ? current : null, value);
            if (key == "administration.platformUrl" && !string.IsNullOrWhiteSpace(value)
                && HostSettingKeys.PlatformAddress(value!) is null)
                throw new ArgumentException(
                    $"'{value}' is not a platform address: use an absolute https URL (http only to this machine).", nameof(value));
            // A blank value deletes the key. Any other value is stored trimmed, so " prod1 " is
            // saved as "prod1".
            if (string.IsNullOrWhiteSpace(value)) _values.Remove(key);
            else _values[key] = value.Trim();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The file is written to a ".tmp" sibling and then moved over the real path, so it is
            // replaced whole rather than rewritten in place.
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, Path, overwrite: true);
        }
    }

    private static void GuardEnvironment(string? current, string? value)
    {
        var next = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // Once an environment is stored, only the identical value passes: "prod" to "test" throws,
        // and so does clearing it.
        if (current is not null)
        {
            if (!string.Equals(current, next, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"this profile's environment is '{current}' and cannot change — open a different profile (--data-dir) for another environment");
            return;
        }
        if (next is not null && !HostSettingKeys.IsValidEnvironment(next))
            throw new ArgumentException($"'{value}' is not an environment name: use lower-case letters and digits only.", nameof(value));
    }

    private static Dictionary<string, string> Read(string path)
    {
        try
        {
            // Copying into an ordinal-comparer dictionary makes key lookups case-sensitive.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) is { } values
                    ? new Dictionary<string, string>(values, StringComparer.Ordinal)
                    : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // Settings are advisory; an unreadable file is reported by the page that edits it.
        }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
