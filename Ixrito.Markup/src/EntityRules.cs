using System.Security.Cryptography;
using System.Text;

namespace Ixrito.Markup;

/// <summary>
/// The naming rules every entity artefact derives from, said once: the slug, the collection, the
/// stable id and record-id pattern a name yields, the composed endpoint ids, the API connector an
/// entity is written through, and what depends on an entity.
/// </summary>
public static class EntityRules
{
    /// <summary>The endpoint kinds of an entity's API, in the connector's order.</summary>
    private static readonly (string Kind, string Method, bool Item)[] Endpoints =
    [
        ("list", "GET", false),
        ("get", "GET", true),
        ("post", "POST", false),
        ("put", "PUT", true),
        ("delete", "DELETE", true),
    ];

    /// <summary>Lower-case words joined by <c>-</c>: "Sales Office" → <c>sales-office</c>.</summary>
    public static string SlugFor(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var slug = new StringBuilder(name.Length);
        foreach (var c in name.Trim())
        {
            if (char.IsLetterOrDigit(c)) slug.Append(char.ToLowerInvariant(c));
            // Any run of other characters becomes one dash, never a leading one.
            else if (slug.Length > 0 && slug[^1] != '-') slug.Append('-');
        }
        return slug.ToString().TrimEnd('-');
    }

    /// <summary>The collection an entity's records are stored in: its slug.</summary>
    public static string CollectionFor(string entityName) => SlugFor(entityName);

    /// <summary>
    /// The stable id a name yields when an entity is made from it (a projection, a generated
    /// entity): twelve hex digits of the slug's SHA-256, so the same name always gives the same id.
    /// </summary>
    public static string IdFor(string entityName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(SlugFor(entityName)));
        return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    /// <summary>
    /// The shape of an entity's record ids: the name's initials (at least three letters, upper
    /// case) and a running number — "Sales Office" → <c>SOF-{n}</c>, "Order" → <c>ORD-{n}</c>.
    /// </summary>
    public static string IdPatternFor(string entityName)
    {
        var words = SlugFor(entityName).Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "REC-{n}";
        var prefix = new StringBuilder();
        foreach (var word in words) prefix.Append(word[0]);
        // Short prefixes are filled out from the last word, so a one-word name reads as its start.
        var filler = words[^1];
        for (var i = 1; prefix.Length < 3 && i < filler.Length; i++) prefix.Append(filler[i]);
        return prefix.ToString().ToUpperInvariant() + "-{n}";
    }

    /// <summary>
    /// An endpoint's id in an entity's API: the endpoint kind, lower-case, then the entity's id —
    /// <c>post-1a2b3c…</c>. A method names its kind (<c>POST</c> → <c>post</c>); the kinds are
    /// list, get, post, put and delete.
    /// </summary>
    public static string EndpointIdFor(EntityDocument entity, string kind)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        return kind.Trim().ToLowerInvariant() + "-" + entity.Id;
    }

    /// <summary>The connector an entity's own records are written through: list, get, post, put
    /// and delete over <c>/{collection}</c>, with the entity's attributes as its schema.</summary>
    public static ConnectorDocument ApiConnector(EntityDocument entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var connector = new ConnectorDocument
        {
            Id = "api-" + entity.Id,
            Name = entity.Name + " API",
        };
        AddEntity(connector, entity);
        return connector;
    }

    /// <summary>One connector over every entity of a solution: each entity's endpoints, with the
    /// same ids as its own <see cref="ApiConnector"/>.</summary>
    public static ConnectorDocument SystemConnector(IEnumerable<EntityDocument> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        var connector = new ConnectorDocument { Id = "system", Name = "System" };
        foreach (var entity in entities) AddEntity(connector, entity);
        return connector;
    }

    private static void AddEntity(ConnectorDocument connector, EntityDocument entity)
    {
        var collection = entity.Collection.Length > 0 ? entity.Collection : CollectionFor(entity.Name);
        var schema = new ConnectorSchema { Name = Identifiers.Pascal(entity.Name) };
        foreach (var attribute in entity.Attributes.Where(a => !a.Deprecated))
            schema.Properties[attribute.Name] = attribute.Type;
        connector.Schemas.Add(schema);
        connector.Schemas.AddRange(entity.SupportingSchemas);

        foreach (var (kind, method, item) in Endpoints)
        {
            var endpoint = new ConnectorEndpoint
            {
                Id = EndpointIdFor(entity, kind),
                Method = method,
                Path = "/" + collection + (item ? "/{id}" : ""),
                Origin = EndpointOrigin.Manual,
                Folder = entity.Name,
                OperationId = kind + schema.Name,
                RequestSchema = method is "POST" or "PUT" ? schema.Name : null,
                ResponseSchema = kind is "list" ? schema.Name + "[]" : kind is "delete" ? null : schema.Name,
            };
            if (item)
                endpoint.Parameters.Add(new EndpointParameter { Name = "id", In = "path", Type = "string", Required = true });
            connector.Endpoints.Add(endpoint);
        }
    }

    /// <summary>
    /// What depends on <paramref name="entity"/>, one row per dependent: entities whose
    /// relationships or reference attributes name it (they block a delete, or go with it when they
    /// embed it), forms whose actions reach for it (they block), and models that place it (their
    /// node goes with it).
    /// </summary>
    public static List<EntityDependencyRow> Dependencies(
        EntityDocument entity,
        IReadOnlyList<EntityDocument> all,
        IEnumerable<KeyValuePair<string, string>> formFiles,
        IReadOnlyList<(string Path, EntityModelDocument Model)> models)
    {
        ArgumentNullException.ThrowIfNull(entity);
        List<EntityDependencyRow> rows = [];
        foreach (var other in all)
        {
            if (ReferenceEquals(other, entity) || (other.Id.Length > 0 && other.Id == entity.Id)) continue;
            var related = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var relationship in other.Relationships)
            {
                if (!string.Equals(relationship.Target, entity.Name, StringComparison.OrdinalIgnoreCase)) continue;
                related.Add(relationship.Name);
                // An embedded or joined copy has no life without the entity; a reference does.
                var impact = relationship.Storage is EntityRelationshipStorage.Embed or EntityRelationshipStorage.Junction
                    ? EntityDependencyImpact.Cascades
                    : EntityDependencyImpact.Blocks;
                rows.Add(new EntityDependencyRow(other.Name,
                    $"{relationship.Name} ({relationship.Kind}, {relationship.Storage})", impact, "relationship"));
            }
            foreach (var attribute in other.Attributes)
            {
                var type = attribute.Type.EndsWith("[]", StringComparison.Ordinal) ? attribute.Type[..^2] : attribute.Type;
                if (!attribute.Deprecated && !related.Contains(attribute.Name)
                    && string.Equals(type, entity.Name, StringComparison.OrdinalIgnoreCase))
                    rows.Add(new EntityDependencyRow(other.Name, attribute.Name, EntityDependencyImpact.Blocks, "attribute"));
            }
        }

        foreach (var reference in EntityUsage.FindReferences(entity, null, formFiles))
            rows.Add(new EntityDependencyRow(System.IO.Path.GetFileName(reference.Path), reference.Description,
                EntityDependencyImpact.Blocks, "form", reference.Path));

        foreach (var (path, model) in models)
            if (entity.Id.Length > 0 && model.Nodes.Any(n => n.Entity == entity.Id))
                rows.Add(new EntityDependencyRow(model.Name.Length > 0 ? model.Name : System.IO.Path.GetFileName(path),
                    "placed on the model", EntityDependencyImpact.Cascades, "model", path));
        return rows;
    }
}
