/*
 * Immutable message between workflow nodes holding text, sender node id, string variables,
 * optional approval and nested branches.
 */
using System;
using System.Collections.Generic;

namespace Ixrito.Chat.Agents;

public sealed record WorkflowMessage(string Text)
{
    public string FromNodeId { get; init; } = null!;
    public IReadOnlyDictionary<string, string> Vars { get; init; } = new Dictionary<string, string>();
    public bool? Approved { get; init; }
    public IReadOnlyList<WorkflowMessage> Branches { get; init; } = Array.Empty<WorkflowMessage>();

    public WorkflowMessage With(string name, string value)
    {
        // Copies Vars into a new ordinal dictionary, so this message's variables stay unchanged;
        // an existing name is overwritten.
        var v = new Dictionary<string, string>(Vars, StringComparer.Ordinal) { [name] = value };
        return this with { Vars = v };
    }
}
