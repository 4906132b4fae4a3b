namespace Ixrito.Chat.Agents;

internal sealed partial class ApprovalAskExecutor
{
    /// <summary>The ask half of approval step <paramref name="nodeId"/>, putting <paramref name="question"/>.</summary>
    public ApprovalAskExecutor(string nodeId, string question) : base(WorkflowExecutorIds.Ask(nodeId))
    {
        _nodeId = nodeId;
        _question = question;
    }
}

internal sealed partial class ApprovalResumeExecutor
{
    /// <summary>The resume half of approval step <paramref name="nodeId"/>, which asked <paramref name="question"/>.</summary>
    public ApprovalResumeExecutor(string nodeId, string question) : base(WorkflowExecutorIds.Resume(nodeId))
    {
        _nodeId = nodeId;
        _question = question;
    }
}
