namespace Ixrito;

/// <summary>
/// How much of the tile picture to show, and how.
/// </summary>
public sealed record RasterTileStyle
{
    public static RasterTileStyle Streets { get; } = new() { Opacity = 0.6f, Grayscale = 0.7f, Brightness = 0.75f, Contrast = 0.9f, GroundOpacity = 0.35f };
    public static RasterTileStyle Aerials { get; } = new() { Opacity = 0.9f, GroundOpacity = 0f, BasemapLineOpacity = 0f };

    public float Opacity { get; init; } = 1;
    public float Grayscale { get; init; }
    public float Brightness { get; init; } = 1;
    public float Contrast { get; init; } = 1;
    public float GroundOpacity { get; init; } = 1;
    public float BasemapLineOpacity { get; init; } = 1;

    /// <summary>
    /// An identity style skips the colour filter entirely.
    /// </summary>
    public bool IsFiltered => Grayscale != 0 || Brightness != 1 || Contrast != 1;

    /// <summary>
    /// A saturation / brightness / contrast matrix, one output channel per row
    /// the way <c>SKColorFilter.CreateColorMatrix</c> wants it, with grayscale
    /// meaning Rec.709 luma.
    /// </summary>
    public float[] ColorMatrix()
    {
        // A value of 1 keeps full colour and 0 gives pure luma. Each row sums to 1, so grey stays
        // grey. Grayscale 0.7 gives noGray 0.3 and rr = 0.2126 + 0.7874 × 0.3 ≈ 0.449.
        float noGray = 1 - Math.Clamp(Grayscale, 0f, 1f);
        float rr = 0.2126f + 0.7874f * noGray, rg = 0.7152f - 0.7152f * noGray, rb = 0.0722f - 0.0722f * noGray;
        float gr = 0.2126f - 0.2126f * noGray, gg = 0.7152f + 0.2848f * noGray, gb = 0.0722f - 0.0722f * noGray;
        float br = 0.2126f - 0.2126f * noGray, bg = 0.7152f - 0.7152f * noGray, bb = 0.0722f + 0.9278f * noGray;

        float gain = Brightness * Contrast;
        // With contrast alone, mid-grey 0.5 maps to itself, since 0.5 × C + 0.5 × (1 − C) = 0.5.
        // For Streets the gain is 0.675 and the offset 0.05.
        float offset = 0.5f * (1 - Contrast);
        return new[]
        {
            rr * gain, rg * gain, rb * gain, 0, offset,
            gr * gain, gg * gain, gb * gain, 0, offset,
            br * gain, bg * gain, bb * gain, 0, offset,
            0, 0, 0, 1, 0,
        };
    }
}
