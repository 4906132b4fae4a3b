// A stand-in for the Ixrito platform API, for running this project here: not the product's server.
// This file holds the platform's state and keeps it in <data>/platform.json, so it survives a restart.

using System.Text.Json;

namespace PlatformApi;

public sealed class EnvironmentRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Type { get; set; } = "";
    public string? DefaultUrl { get; set; }
    public string? Url { get; set; }
}

public sealed class TeamRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string BusinessUnitId { get; set; } = "";
    public string EntraGroupId { get; set; } = "";
}

public sealed class BusinessUnitRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
}

public sealed class RoleRef
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string AppId { get; set; } = "";
    public string RoleId { get; set; } = "";
}

public sealed class AssignmentRow
{
    public string Id { get; set; } = "";
    public string TeamId { get; set; } = "";
    public string EnvironmentId { get; set; } = "";
    public RoleRef Role { get; set; } = new();
}

public sealed class ChannelKeyRow
{
    public string Id { get; set; } = "";
    public string Customer { get; set; } = "";
    public List<string> Products { get; set; } = [];
    public bool Revoked { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public string? NotifyWebhookUrl { get; set; }
    /// <summary>SHA-256 of the key; the key itself is shown once and never kept.</summary>
    public string KeyHash { get; set; } = "";
}

public sealed class AppVersionRow
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = [];
}

public sealed class AppRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string EnvironmentId { get; set; } = "";
    public List<AppVersionRow> Versions { get; set; } = [];
    /// <summary>Environment id → the version number promoted there.</summary>
    public Dictionary<string, int> Installed { get; set; } = [];
}

public sealed class PlatformData
{
    public bool Enforcement { get; set; }
    public string BootstrapAdminOid { get; set; } = "";
    public long ConfigVersion { get; set; } = 1;
    public List<EnvironmentRow> Environments { get; set; } = [];
    public List<TeamRow> Teams { get; set; } = [];
    public List<BusinessUnitRow> BusinessUnits { get; set; } = [];
    public List<AssignmentRow> Assignments { get; set; } = [];
    public List<ChannelKeyRow> ChannelKeys { get; set; } = [];
    public List<AppRow> Apps { get; set; } = [];
}

/// <summary>The state, loaded from and saved to one JSON file (written whole, then moved into place).</summary>
public sealed class PlatformStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _file;

    public PlatformStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "platform.json");
        Data = File.Exists(_file)
            ? JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(_file), Json) ?? new()
            : new();
    }

    public PlatformData Data { get; }

    public void Save()
    {
        var temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Data, Json));
        File.Move(temp, _file, overwrite: true);
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
}
