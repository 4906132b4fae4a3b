namespace Ixrito.DataFactory.Application.Builder;

/// <summary>A directed edge. <c>Branch</c> is optional — an If Condition's two outcomes each connect through a named edge,
/// a Switch's cases through theirs, while an ordinary run-this-then-that edge carries none.</summary>
public sealed record ActivityEdge(string FromId, string ToId, string? Branch = null);
