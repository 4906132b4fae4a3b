using System.Threading.Tasks;

namespace Ixrito.Chat;

/// <summary>
/// A tool-call approval request: the question put to the user and the
/// decision the pending call awaits.
/// </summary>
public sealed class ChatApproval
{
    /// <summary>
    /// Continuations run asynchronously so the awaiting tool call never resumes inline inside
    /// Approve or Deny, on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ChatApproval(string question)
    {
        Question = question;
    }

    /// <summary>The question shown to the user.</summary>
    public string Question { get; }

    /// <summary>Completes with true when approved, false when denied.</summary>
    public Task<bool> Decision => _decision.Task;

    /// <summary>The decision made so far; null while still pending.</summary>
    public bool? Decided { get; private set; }

    public void Approve()
    {
        Decided = true;
        // TrySetResult ignores later calls: the first answer is the one Decision delivers.
        _decision.TrySetResult(true);
    }

    public void Deny()
    {
        Decided = false;
        _decision.TrySetResult(false);
    }
}
