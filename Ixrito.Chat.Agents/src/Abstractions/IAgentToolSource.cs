namespace Ixrito.Chat.Agents.Abstractions;

/// <summary>
/// A module's contribution of agent tools: which module offers them, what they reach (the text
/// the agent's scope is composed from), whether the module can serve them now, and the tools.
/// </summary>
public interface IAgentToolSource
{
    /// <summary>The module's id; an agent's module tools name it.</summary>
    string ModuleId { get; }

    /// <summary>What the tools reach, in a few words for the agent's scope line.</summary>
    string Scope { get; }

    /// <summary>False leaves the whole source out of the assembly.</summary>
    bool Available { get; }

    /// <summary>The tools, each name unique across every source and the built-in catalog.</summary>
    IReadOnlyList<AgentToolDescriptor> Tools { get; }
}
