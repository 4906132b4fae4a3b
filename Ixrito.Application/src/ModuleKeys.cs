/*
 * Declares an empty static class in the application namespace.
 */
namespace Ixrito.Application;

/// <summary>
/// Being static, it can never be instantiated or inherited.
/// </summary>
public static class ModuleKeys
{
}
