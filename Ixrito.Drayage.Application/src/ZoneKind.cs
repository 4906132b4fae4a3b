/*
 * Three kinds of zone: ordinary, override, or fallback.
 */
namespace Ixrito.Drayage.Application;

public enum ZoneKind
{
    Zone,
    Override,
    Fallback
}
