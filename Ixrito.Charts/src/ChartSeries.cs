using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito.Charts;

/// <summary>One data series: a colored, optionally named list of points.</summary>
public sealed class ChartSeries
{
    /// <summary>Series name shown in the legend and inspect readout.</summary>
    [Description("Series name shown in the legend and inspect readout.")]
    public string Name { get; set; } = "";
    /// <summary>Series color; null takes the next chart palette color by series index.</summary>
    [Description("Series color; null takes the next chart palette color by series index.")]
    public SKColor? Color { get; set; }
    /// <summary>The data points, drawn in list order.</summary>
    [Description("The data points, drawn in list order.")]
    public List<ChartPoint> Points { get; } = new();

    /// <summary>Replaces <see cref="Points"/> — for rebinding this series from an ItemTemplate row.</summary>
    public void SetPoints(IEnumerable<ChartPoint> points) { Points.Clear(); Points.AddRange(points); }
}
