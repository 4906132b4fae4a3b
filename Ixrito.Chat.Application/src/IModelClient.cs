/*
 * Declares two contracts: a disposable model client that streams ChatDelta pieces for a
 * ChatRequest and lists available model names, and a sink told of a workflow run's start, each
 * step starting, completing, failing or waiting, and its end.
 */
namespace Ixrito.Chat;

public interface IModelClient : IDisposable
{
    string BaseUrl { get; }
    IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request, CancellationToken ct);
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct);
}

public interface IWorkflowRunSink
{
    Task StartAsync(string workflowId, string workflowName, CancellationToken ct);
    Task StartStepAsync(string nodeId, string title, CancellationToken ct);
    Task CompleteStepAsync(string nodeId, string title, CancellationToken ct);
    Task FailStepAsync(string nodeId, string title, string message, CancellationToken ct);
    Task WaitingAsync(string nodeId, string title, CancellationToken ct);
    Task EndAsync(bool ok, string failingStep, string outcome, CancellationToken ct);
}
