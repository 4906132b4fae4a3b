namespace Ixrito.Communications.Shared;

/// <summary>
/// The communications module's typography and rhythm, in one place.
/// </summary>
public static class CommunicationsMetrics
{
    public const float HeaderPad = 16f;
    public const float HeaderTitleSize = 17f;
    public const float HeaderSubheadSize = 12.5f;
    /// <summary>Below this width the header's filters wrap under the titles.</summary>
    public const float HeaderWrapsBelow = 760f;

    /// <summary>The width at which the tile grid goes four-across.</summary>
    public const float FourAcross = 1480f;
    /// <summary>
    /// Not used by TileColumns below, which goes straight from two columns to four.
    /// </summary>
    public const float TwoByTwo = 1100f;
    /// <summary>Below <see cref="FourAcross"/> the grid is two columns down
    /// to this width, and one column below it.</summary>
    public const float ShellFloor = 900f;

    /// <summary>The tile's minimum width.</summary>
    public const float Tile = 210f;
    /// <summary>The tile's minimum height.</summary>
    public const float TileMinHeight = 92f;
    /// <summary>Every card's padding.</summary>
    public const float CardPad = 14f;
    /// <summary>The daily bar card's height.</summary>
    public const float ChartHeight = 170f;

    /// <summary>The detail column's width beside the list.</summary>
    public const float DetailPane = 400f;
    public const float DetailHeader = 44f;
    public const float DetailFooter = 56f;
    public const float DetailPad = 14f;

    /// <summary>The table's row height.</summary>
    public const float GridRow = 30f;

    /// <summary>The content column's floor.</summary>
    public const float ContentMinWidth = 360f;

    /// <summary>The content area's minimum height.</summary>
    public const float ContentMinHeight = 240f;

    /// <summary>Monospace figures: addresses, percentages, latency medians.</summary>
    public const float MonoSize = 12.5f;

    public const float TileValueSize = 24f;

    /// <summary>How many tile columns fit the given content width.</summary>
    public static int TileColumns(float contentWidth) =>
        contentWidth >= FourAcross ? 4 : contentWidth >= ShellFloor ? 2 : 1;
}
