namespace Ixrito.Markup;

/// <summary>
/// Declares five entity index kinds: single, unique, multikey, compound and compound-unique.
/// </summary>
public enum EntityIndexKind
{
    Single,
    Unique,
    Multikey,
    Compound,
    CompoundUnique,
}
