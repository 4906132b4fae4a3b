/*
 * Pair a node's question and text with a boolean approval answer.
 */
namespace Ixrito.Chat.Agents;

public sealed record WorkflowApprovalRequest(string NodeId, string Question, string Text);

public sealed record WorkflowApprovalResponse(bool Approved);
