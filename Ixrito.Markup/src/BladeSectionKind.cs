namespace Ixrito.Markup;

/// <summary>
/// Declares a five-member enum of blade section kinds, Pairs through Component.
/// </summary>
public enum BladeSectionKind
{
    Pairs,
    Rows,
    Note,
    Stanzas,
    Component,
}
