using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup.Storage;

/// <summary>
/// File-backed app + version catalog: one JSON record per app, one immutable
/// JSON record per published version (STORAGE-CATALOG.md §2.3 layout, §6.1).
/// Publishing never mutates a version record.
/// </summary>
public sealed class FileAppCatalog : IAppCatalog
{
    /// <summary>
    /// Records are stored with camelCase property names. Changing this policy would stop existing
    /// files from binding to their properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _apps;
    private readonly string _versions;
    private readonly string _environments;
    private readonly string _heads;

    public FileAppCatalog(string root)
    {
        _apps = Path.Combine(root, "apps");
        _versions = Path.Combine(root, "versions");
        _environments = Path.Combine(root, "environments");
        _heads = Path.Combine(root, "heads");
    }

    public EnvironmentRecord CreateEnvironment(string name, string? tenantId = null, EnvironmentType? type = null)
    {
        var r = new EnvironmentRecord { Id = NewId(), Name = name, TenantId = tenantId, CreatedAt = DateTime.UtcNow };
        // An explicit type wins. Otherwise the record's EffectiveType, computed from the fields
        // already set, is stored so that it persists.
        r.Type = type ?? r.EffectiveType;
        Write(_environments, r.Id, r);
        return r;
    }

    public EnvironmentRecord? GetEnvironment(string environmentId) => Read<EnvironmentRecord>(_environments, environmentId);

    public IReadOnlyList<EnvironmentRecord> ListEnvironments()
        => Directory.Exists(_environments)
            ? Directory.EnumerateFiles(_environments, "*.json")
                .Select(f => Read<EnvironmentRecord>(_environments, Path.GetFileNameWithoutExtension(f)))
                .Where(e => e is not null)
                .Select(e => e!)
                .OrderBy(e => e.CreatedAt)
                .ToList()
            : new List<EnvironmentRecord>();

    public AppRecord CreateApp(string name, string environmentId, string? owner = null)
    {
        var now = DateTime.UtcNow;
        var r = new AppRecord { Id = NewId(), Name = name, Owner = owner, EnvironmentId = environmentId, CreatedAt = now, UpdatedAt = now };
        Write(_apps, r.Id, r);
        return r;
    }

    public AppRecord? GetApp(string appId) => Read<AppRecord>(_apps, appId);

    public IReadOnlyList<AppRecord> ListApps(string environmentId)
        => AllApps().Where(a => a.EnvironmentId == environmentId).ToList();

    public IReadOnlyList<AppRecord> ListApps() => AllApps();

    private List<AppRecord> AllApps()
    {
        if (!Directory.Exists(_apps))
        {
            return new List<AppRecord>();
        }
        var apps = new List<AppRecord>();
        foreach (var file in Directory.EnumerateFiles(_apps, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<AppRecord>(File.ReadAllText(file), Json) is { } a)
                {
                    apps.Add(a);
                }
            }
            catch (JsonException)
            {
                // A corrupt record is skipped by listings rather than failing
                // the whole catalog (single-record reads use GetApp).
            }
        }
        // Newest first, unlike ListEnvironments, which sorts oldest first.
        return apps.OrderByDescending(a => a.CreatedAt).ToList();
    }

    public AppVersion Publish(string appId, IReadOnlyDictionary<string, string> files,
        string? createdBy = null, string? idempotencyKey = null)
    {
        var app = GetApp(appId) ?? throw new InvalidOperationException($"No app '{appId}'.");

        // A retry with the same non-empty key returns the earlier version unchanged, without
        // writing anything or moving the app's pointer. Null and empty keys are never
        // deduplicated.
        if (idempotencyKey is { Length: > 0 } &&
            VersionsFor(appId).FirstOrDefault(v => v.IdempotencyKey == idempotencyKey) is { } existing)
        {
            return existing;
        }

        // The next number is one more than the higher of the app counter and the highest stored
        // version. For example, a counter of 3 with stored versions up to 5 gives 6, so a stale
        // counter cannot repeat a number.
        var number = Math.Max(app.LastVersionNumber,
            VersionsFor(appId).Select(v => v.Number).DefaultIfEmpty(0).Max()) + 1;
        // Files are copied into a new dictionary so that later changes to the caller's map cannot
        // alter the stored snapshot.
        var version = new AppVersion
        {
            Id = NewId(),
            AppId = appId,
            Number = number,
            FormatVersion = FormatVersions.Current,
            Files = new Dictionary<string, string>(files),
            DataManifest = new DataManifest(),
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            IdempotencyKey = idempotencyKey
        };
        // The version file is written before the app record. If the process stops between the two
        // writes, the result is an orphan version that is not yet current, never a pointer to a
        // version that does not exist.
        Write(_versions, version.Id, version);

        app.CurrentPublishedVersionId = version.Id;
        app.LastVersionNumber = number;
        app.UpdatedAt = DateTime.UtcNow;
        Write(_apps, app.Id, app);
        return version;
    }

    public AppVersion? GetVersion(string versionId) => Read<AppVersion>(_versions, versionId);

    public AppVersion? GetPublishedVersion(string appId)
    {
        var id = GetApp(appId)?.CurrentPublishedVersionId;
        return id is null ? null : GetVersion(id);
    }

    public IReadOnlyList<AppVersion> ListVersions(string appId)
        => VersionsFor(appId).OrderByDescending(v => v.Number).ToList();

    /// <summary>
    /// Only the app-level pointer moves here. LastVersionNumber is not touched, so rolling back
    /// does not lower the next publish number.
    /// </summary>
    public void SetCurrentVersion(string appId, string versionId)
    {
        var version = GetVersion(versionId);
        if (version is null || version.AppId != appId)
        {
            throw new InvalidOperationException($"Version '{versionId}' does not belong to app '{appId}'.");
        }

        var app = GetApp(appId) ?? throw new InvalidOperationException($"No app '{appId}'.");
        app.CurrentPublishedVersionId = versionId;
        app.UpdatedAt = DateTime.UtcNow;
        Write(_apps, app.Id, app);
    }

    // ── Per-environment heads ──────────────────────────────────────
    // One head record per (app, environment) at <root>/heads/<appId>__<envId>.json.
    // Version records stay immutable and are shared across environments; only the
    // per-environment pointer they carry is owned here.

    public AppVersion? GetPublishedVersion(string appId, string environmentId)
    {
        var head = ReadHead(appId, environmentId);
        if (head is null || head.VersionId is not { Length: > 0 } vid)
        {
            return null;
        }

        var version = GetVersion(vid);
        // A head pointing at a version that is missing or belongs to another app reads as "nothing
        // published".
        return version is { } v && v.AppId == appId ? v : null;
    }

    // Guards a head record's claimed identity against a hand-copied file.
    // /heads is owned exclusively by this type: a record whose stored
    // (appId, environmentId) does not match the key it is read under is
    // treated exactly like a missing head, never reported as a match.
    // Empty identity fields are accepted as backward compatible.
    private EnvironmentHead? ReadHead(string appId, string environmentId)
    {
        var head = Read<EnvironmentHead>(_heads, HeadId(appId, environmentId));
        if (head is null)
        {
            return null;
        }

        // Identity is compared ordinally against the unsanitized ids. Two ids that sanitize to the
        // same file name therefore cannot read each other's head.
        if ((head.AppId is { Length: > 0 } a && !string.Equals(a, appId, StringComparison.Ordinal))
            || (head.EnvironmentId is { Length: > 0 } e && !string.Equals(e, environmentId, StringComparison.Ordinal)))
        {
            return null;
        }

        return head;
    }

    public void SetCurrentVersion(string appId, string environmentId, string versionId)
    {
        var version = GetVersion(versionId);
        if (version is null || version.AppId != appId)
        {
            throw new InvalidOperationException($"Version '{versionId}' does not belong to app '{appId}'.");
        }

        Write(_heads, HeadId(appId, environmentId),
            new EnvironmentHead { AppId = appId, EnvironmentId = environmentId, VersionId = versionId });
    }

    public void Promote(string appId, string fromEnvironmentId, string toEnvironmentId)
    {
        var head = ReadHead(appId, fromEnvironmentId)
            ?? throw new InvalidOperationException($"App '{appId}' has no current version in '{fromEnvironmentId}' to promote.");
        // Only the pointer is copied. Both environments then share the same immutable version
        // record, and the target's earlier head is overwritten.
        Write(_heads, HeadId(appId, toEnvironmentId),
            new EnvironmentHead { AppId = appId, EnvironmentId = toEnvironmentId, VersionId = head.VersionId });
    }

    // Ids are GUIDs; sanitize defensively so the composite key is a safe file name.
    private static string HeadId(string appId, string environmentId)
        => $"{Sanitize(appId)}__{Sanitize(environmentId)}";

    /// <summary>
    /// Every non-alphanumeric character becomes '-'. For example, "a_b" and "a.b" both map to
    /// "a-b", which is why ReadHead checks the stored identity.
    /// </summary>
    private static string Sanitize(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());

    private sealed class EnvironmentHead
    {
        public string AppId { get; set; } = "";
        public string EnvironmentId { get; set; } = "";
        public string VersionId { get; set; } = "";
    }

    /// <summary>
    /// Every file under /versions is scanned on each call, so the cost grows with the total number
    /// of versions across all apps.
    /// </summary>
    private IEnumerable<AppVersion> VersionsFor(string appId)
    {
        if (!Directory.Exists(_versions))
        {
            yield break;
        }

        foreach (var file in Directory.EnumerateFiles(_versions, "*.json"))
        {
            AppVersion? version;
            try
            {
                version = JsonSerializer.Deserialize<AppVersion>(File.ReadAllText(file), Json);
            }
            catch (JsonException)
            {
                continue;    // skip corrupt records in listings
            }
            if (version is not null && version.AppId == appId)
            {
                yield return version;
            }
        }
    }

    private static void Write<T>(string dir, string id, T value)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, id + ".json");
        var tmp = path + ".tmp";
        // Writing to a temporary file and then moving it over the target means readers see either
        // the old record or the new one, never a partly written file. A leftover .tmp file is not
        // matched by the "*.json" listings.
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        File.Move(tmp, path, overwrite: true);
    }

    private static T? Read<T>(string dir, string id) where T : class
    {
        var path = Path.Combine(dir, id + ".json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A file containing the JSON "null" deserializes to null, so it reads the same as a
            // missing record.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (JsonException ex)
        {
            // A corrupt catalog record is a storage fault — surface it as
            // one rather than leaking a serializer error to catalog callers.
            throw new InvalidOperationException("Corrupt catalog record: " + path, ex);
        }
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
}
