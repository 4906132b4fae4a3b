namespace Ixrito.Monitor.Shared;

/// <summary>The monitor shell's numbers: the floor, the breakpoint, share 1.6, gap 16.</summary>
public static class MonitorMetrics
{
    /// <summary>
    /// The dashboard's minimum size.
    /// </summary>
    public const float ShellFloor = 900f; // the dashboard's minimum size
    public const float SideMinimum = 300f;
    /// <summary>
    /// Main column is 1.6 times the side column.
    /// </summary>
    public const float MainShare = 1.6f;
    public const float Gap = 16f;
    public const float Pad = 16f;
    public const float CriticalFigure = 32f;
    public const float TileFigure = 20f;
    public const float DotRadius = 4f; // status dots are 8, radius 4
    public const float LevelBar = 3f;
    public const float EmptyDayStub = 2f;

    /// <summary>Two columns exactly when the content width reaches 828.</summary>
    public static bool TwoColumns(float contentWidth) => contentWidth >= 828f;
}
