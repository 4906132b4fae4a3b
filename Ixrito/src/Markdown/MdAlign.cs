/*
 * Defines a three-value alignment choice: Left, Center or Right.
 */
namespace Ixrito.Markdown;

/// <summary>
/// An unset value defaults to Left, the zero member.
/// </summary>
public enum MdAlign { Left, Center, Right }
