using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

/// <summary>Core tool definition handed to the runtime.</summary>
/// <param name="Name">Tool name exposed to the model.</param>
/// <param name="Description">Tool description exposed to the model.</param>
/// <param name="Implementation">Optional delegate implementation.</param>
/// <param name="ApprovalQuestion">Optional approval question for the tool.</param>
public sealed record AgentTool(
    string Name,
    string Description,
    Delegate? Implementation,
    string? ApprovalQuestion = null)
{
    /// <summary>Underlying AI function so the tool is declared to the model.</summary>
    public AIFunction? Function { get; init; }

    /// <summary>Wraps an existing <see cref="AIFunction"/>.</summary>
    public static AgentTool FromFunction(AIFunction function, string? approvalQuestion = null) =>
        new(function.Name, function.Description, Implementation: null, ApprovalQuestion: approvalQuestion)
        {
            Function = function,
        };
}
