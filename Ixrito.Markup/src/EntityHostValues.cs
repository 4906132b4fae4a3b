namespace Ixrito.Markup;

/// <summary>
/// Host values for an entity: resolves the header, footer and blade command tokens to
/// the commands the entity declares for that slot.
/// </summary>
public sealed class EntityHostValues : IHostValues
{
    /// <summary>
    /// Called on each Resolve, so every token reflects the entity current at that moment rather
    /// than one captured at construction.
    /// </summary>
    Func<EntityDocument> entity;

    public EntityHostValues(Func<EntityDocument> entity)
    {
        this.entity = entity;
    }

    /// <summary>The entity's commands for <paramref name="slot"/>; null when there is no entity.</summary>
    public static IReadOnlyList<HostCommand>? For(EntityDocument? entity, EntityCommandSlot slot)
    {
        if (entity is null)
            return null;

        // Commands keep their declaration order. The last HostCommand argument is always true
        // here.
        return [.. entity.Commands
            .Where(c => c.Slot == slot)
            .Select(c => new HostCommand(c.Id, c.Label, c.Glyph, true))];
    }

    /// <summary>
    /// Unknown tokens resolve to null, as do known tokens when the entity function returns null. An
    /// entity with no commands in a slot yields an empty array, not null.
    /// </summary>
    public object? Resolve(string token) => token switch
    {
        "{entity.commands.header}" => For(entity(), EntityCommandSlot.Header)?.ToArray(),
        "{entity.commands.footer}" => For(entity(), EntityCommandSlot.Footer)?.ToArray(),
        "{entity.commands.blade}" => For(entity(), EntityCommandSlot.Blade)?.ToArray(),
        _ => null,
    };
}
