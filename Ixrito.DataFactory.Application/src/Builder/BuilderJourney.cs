namespace Ixrito.DataFactory.Application.Builder;

/// <summary>One rendered lane of the assembled flow graph — a branch label and its nodes.</summary>
public sealed record FlowLane(string Branch, IReadOnlyList<string> NodeIds);

/// <summary>A typed segment at one depth: lanes that run in parallel along the flow.</summary>
public sealed record FlowSegment(IReadOnlyList<FlowLane> Lanes)
{
    /// <summary>True when more than one lane runs here, i.e. the flow branches.</summary>
    public bool IsBranch => Lanes.Count > 1;
}
