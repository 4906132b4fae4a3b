/*
 * Carries one pipeline's descriptive and run settings as an immutable positional record compared
 * by value.
 */
namespace Ixrito.DataFactory.Application.Pipelines;

/// <summary>
/// LastPublishedAt is nullable, so a detail can exist with no publish time recorded.
/// </summary>
public sealed record PipelineDetail(
    string Id,
    string Folder,
    string Description,
    string Trigger,
    string Container,
    int Concurrency,
    TimeSpan Timeout,
    string Owner,
    DateTimeOffset? LastPublishedAt,
    IReadOnlyList<string> Activities);
