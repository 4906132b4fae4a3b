/*
 * Immutable positional record carrying an install environment's id, name and type strings,
 * compared by value.
 */
using System;

namespace Ixrito.Application.Relay
{
    public sealed record InstallEnvironment (string Id, string Name, string Type) { }
}
