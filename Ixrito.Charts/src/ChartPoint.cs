namespace Ixrito.Charts;

/// <summary>
/// One data point: a numeric x, a value y and an optional category label. Charts with
/// category axes (bars, pie slices) read the label; line charts place points by x.
/// </summary>
public readonly record struct ChartPoint(double X, double Y, string? Label = null)
{
    /// <summary>A category point: the label names the bar or slice, x stays 0.</summary>
    public ChartPoint(string label, double y) : this(0, y, label) { }
}
