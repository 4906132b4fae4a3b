/*
 * Holds a nullable, settable last environment id for callers to read back.
 */
namespace Ixrito.Administration.Application;

public interface IEnvironmentMemory
{
    string? LastEnvironmentId { get; set; }
}
