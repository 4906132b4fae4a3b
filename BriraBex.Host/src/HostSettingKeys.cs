namespace BriraBex.Application;

/// <summary>The host settings a profile keeps in its host-settings.json, and what each accepts.</summary>
public static class HostSettingKeys
{
    /// <summary>The environment this profile's stores and names belong to (lower-case letters and digits);
    /// set once per profile.</summary>
    public const string Environment = "host.environment";

    /// <summary>The data service the drayage module relays through instead of opening its store.</summary>
    public const string DataApiUrl = "host.dataApiUrl";

    /// <summary>The Ixrito platform Administration is pointed at.</summary>
    public const string PlatformUrl = "administration.platformUrl";

    /// <summary>The environment Administration last had open.</summary>
    public const string LastEnvironment = "administration.lastEnvironmentId";

    /// <summary>The keys the Settings page shows and saves back.</summary>
    public static IReadOnlyList<string> All { get; } = [Environment, DataApiUrl, PlatformUrl];

    /// <summary>
    /// A platform or data service address: an absolute https URL, or http to this machine, always ending
    /// in "/" so relative routes resolve beneath it; null for anything else.
    /// </summary>
    public static Uri? PlatformAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
            return null;
        var secure = uri.Scheme == Uri.UriSchemeHttps;
        var local = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (!secure && !local || uri.Host.Length == 0)
            return null;
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>Whether <paramref name="value"/>, trimmed, is an environment name: lower-case letters and
    /// digits only, at least one.</summary>
    public static bool IsValidEnvironment(string? value) =>
        value?.Trim() is { Length: > 0 } name && name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');
}
