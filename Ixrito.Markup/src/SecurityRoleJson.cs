using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// Guard + I/O for role documents. One file per role:
/// <c>Security/{id}.role.json</c>.
/// </summary>
public static class SecurityRoleJson
{
    /// <summary>
    /// Role files are recognized by this suffix alone, so a file in any folder that ends with it
    /// passes the check, and the match ignores case.
    /// </summary>
    public const string Suffix = ".role.json";
    public const string Folder = "Security";

    public static bool IsRoleFile(string path) =>
        path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Enums are read and written as camelCase names rather than numbers, so renaming a
    /// SecurityDepth member breaks files that already exist. Null properties such as Description
    /// are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(SecurityRoleDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>DESERIALIZE — <b>stamps identity</b>: a document with no <c>Id</c> gets a fresh GUID(n) minted.</summary>
    public static SecurityRoleDocument Deserialize(string json)
    {
        // A JSON literal null deserializes to null and is turned into a JsonException here, so
        // callers always get back a document or an exception.
        var document = JsonSerializer.Deserialize<SecurityRoleDocument>(json, Options)
            ?? throw new JsonException("The document is not a security role.");
        EnsureIds(document);
        return document;
    }

    /// <summary>MINT a GUID(n) when the role has no stable id. Runs on every load.</summary>
    public static void EnsureIds(SecurityRoleDocument document)
    {
        // The id is minted in memory only. Until the document is serialized and saved, every load
        // of the same id-less file produces a different id.
        if (string.IsNullOrEmpty(document.Id)) document.Id = Guid.NewGuid().ToString("n");
    }

    /// <summary>
    /// EFFECTIVE GRANT for one entity across roles — MAXIMUM per
    /// privilege, by the depth order of <see cref="SecurityDepth"/>.
    /// An entity absent from every role in <paramref name="roles"/>
    /// grants nothing.
    /// </summary>
    public static (SecurityDepth Create, SecurityDepth Read, SecurityDepth Update, SecurityDepth Delete) EffectiveGrant(
        IEnumerable<SecurityRoleDocument> roles, string entityId)
    {
        var create = SecurityDepth.None;
        var read = SecurityDepth.None;
        var update = SecurityDepth.None;
        var delete = SecurityDepth.None;
        // Matching on EntityId is ordinal and case-sensitive. Duplicate rows for the same entity,
        // whether within one role or across roles, are simply folded into the maximum.
        foreach (var privilege in roles.SelectMany(role => role.Privileges)
                                       .Where(p => p.EntityId == entityId))
        {
            // The comparison uses the numeric enum values, so the members of SecurityDepth must
            // stay declared in ascending order of reach. With no roles, or no matching rows, all
            // four results stay None.
            if ((int)privilege.Create > (int)create) create = privilege.Create;
            if ((int)privilege.Read > (int)read) read = privilege.Read;
            if ((int)privilege.Update > (int)update) update = privilege.Update;
            if ((int)privilege.Delete > (int)delete) delete = privilege.Delete;
        }
        return (create, read, update, delete);
    }
}
