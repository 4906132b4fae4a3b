using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriraBex.Application;

/// <summary>
/// A BriraBex install as its address lookup published it: what it is called, the address the person
/// typed, the platform and data services it runs, and the Microsoft Entra application its people sign in
/// with.
/// </summary>
/// <param name="Name">The install's display name.</param>
/// <param name="Host">The address the person connected to.</param>
/// <param name="ApiUrl">The Ixrito platform API; empty when the install publishes none.</param>
/// <param name="DataUrl">The data service the relay is reached through.</param>
/// <param name="ClientId">The Entra application (client) id.</param>
/// <param name="Authority">The Entra authority, e.g. <c>https://login.microsoftonline.com/{tenant}</c>.</param>
/// <param name="Scopes">The scopes the install's services accept.</param>
public sealed record InstallConnection(
    string Name,
    string Host,
    string ApiUrl,
    string DataUrl,
    string ClientId,
    string Authority,
    IReadOnlyList<string> Scopes)
{
    /// <summary>Whether every field a connected start needs is there.</summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(DataUrl)
        && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(Authority) && Scopes is not null;
}

/// <summary>The install connection a profile is connected to: <c>install-connection.json</c> in its folder.</summary>
public static class InstallConnectionStore
{
    public const string FileName = "install-connection.json";

    /// <summary>How a connection reads and writes: the web's camelCase, as the install publishes it.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The file of <paramref name="options"/>' profile.</summary>
    public static string PathFor(DrayageAppOptions options) => Path.Combine(options.DataDir, FileName);

    /// <summary>The stored connection, or null when the profile has none or its file does not read as one.</summary>
    public static InstallConnection? Read(DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var path = PathFor(options);
        try
        {
            return File.Exists(path)
                && JsonSerializer.Deserialize<InstallConnection>(File.ReadAllText(path), Json) is { IsComplete: true } connection
                ? connection
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Stores <paramref name="connection"/> as the profile's install.</summary>
    public static void Write(DrayageAppOptions options, InstallConnection connection)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connection);
        Directory.CreateDirectory(options.DataDir);
        var path = PathFor(options);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(connection, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Forgets the profile's install.</summary>
    public static void Clear(DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        File.Delete(PathFor(options));
    }
}
