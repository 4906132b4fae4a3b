namespace Ixrito.Chat.Agents.Abstractions;

/// <summary>
/// One contributed tool: the name and description the model sees, its risk ("read-only", "rw",
/// "network"), the delegate that runs it, the question asked before it runs (null runs it
/// without asking), and whether a new agent has it ticked.
/// </summary>
public sealed record AgentToolDescriptor(
    string Name,
    string Description,
    string Risk,
    Delegate Implementation,
    string? ApprovalQuestion,
    bool DefaultEnabled)
{
    /// <summary>A tool that takes only the cancellation token; an untyped <c>async ct =&gt;</c> lambda binds here.</summary>
    public AgentToolDescriptor(
        string name,
        string description,
        string risk,
        Func<CancellationToken, Task<string>> implementation,
        string? approvalQuestion,
        bool defaultEnabled)
        : this(name, description, risk, (Delegate)implementation, approvalQuestion, defaultEnabled)
    {
    }
}
