namespace Ixrito.Drayage.Application;

/// <summary>Ordered for an enumerable axis's comparer — None &lt; Warn &lt; Fail,
/// so "the most severe outcome" is just the maximum.</summary>
public enum RoadSeverity { None, Warn, Fail }
