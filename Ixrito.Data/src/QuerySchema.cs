using System.Reflection;

namespace Ixrito.Data;

/// <summary>
/// Maps entity names and attribute names onto an app's runtime objects. Registrations may name
/// attributes explicitly (for presentation accessors, LINQ extension members, ...); the fallback
/// reads public properties of the item type case-insensitively.
/// </summary>
public sealed class QuerySchema
{
    private readonly Dictionary<string, Entity> _entities = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registering the same name again, in any casing, replaces the earlier entity.
    /// </summary>
    public void Register(string name, IEnumerable<object> items, Dictionary<string, Func<object, object?>>? accessors = null)
        => _entities[name] = new Entity
        {
            Items = items as IReadOnlyList<object> ?? [.. items],
            Accessors = accessors is null ? new(StringComparer.OrdinalIgnoreCase) : new(accessors, StringComparer.OrdinalIgnoreCase)
        };

    internal Entity? Get(string name) => _entities.GetValueOrDefault(name);

    internal sealed class Entity
    {
        public required IReadOnlyList<object> Items;
        public required Dictionary<string, Func<object, object?>> Accessors;

        /// <summary>
        /// Explicit accessors win over reflection for the same attribute name.
        /// </summary>
        public object? GetValue(object item, string attribute)
            => Accessors.TryGetValue(attribute, out var accessor) ? accessor(item) : ReflectionAccess(item, attribute);

        /// <summary>
        /// Shared across all entities and keyed by runtime type, so subclasses each get their own
        /// entry; misses are cached as null too.
        /// </summary>
        private static readonly Dictionary<(Type, string), PropertyInfo?> PropertyCache = new();
        private static object? ReflectionAccess(object item, string attribute)
        {
            var key = (item.GetType(), attribute);
            PropertyInfo? property;
            // The lock guards the cache because the plain dictionary is not safe for concurrent
            // writes.
            lock (PropertyCache)
                if (!PropertyCache.TryGetValue(key, out property))
                    PropertyCache[key] = property = key.Item1.GetProperty(attribute, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // An unknown attribute reads as null rather than throwing.
            return property?.GetValue(item);
        }
    }
}
