/*
 * Immutable record holding a corpus name, a size stored as text, and a glyph.
 */
namespace Ixrito.Chat;

public sealed record GroundingCorpus(string Name, string Size, Ixrito.IconGlyph Glyph);
