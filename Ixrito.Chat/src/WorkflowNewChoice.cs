/*
 * Immutable value pairing a Name string with a FromSample flag, compared by value.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixrito.Chat.Application;

namespace Ixrito.Chat
{
    public readonly record struct WorkflowNewChoice(string Name, bool FromSample);
}
