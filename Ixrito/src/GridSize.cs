namespace Ixrito;

/// <summary>
/// How a grid track (a column width or a row height) is sized:
/// <list type="bullet">
/// <item><term><see cref="GridUnitType.Pixel">Pixel</see></term><description>a fixed size.</description></item>
/// <item><term><see cref="GridUnitType.Auto">Auto</see></term><description>sized to content.</description></item>
/// <item><term><see cref="GridUnitType.Star">Star</see></term><description>a weighted share of the space that is left; the track's value is the weight.</description></item>
/// </list>
/// </summary>
public enum GridUnitType { Pixel, Auto, Star }

/// <summary>
/// A track size plus its own clamp.
/// </summary>
public readonly record struct GridLength(float Value, GridUnitType Type, float Min = 0f, float Max = float.MaxValue)
{
    /// <summary>
    /// Factories keep the default clamp of 0 to float.MaxValue, so ClampSize only lifts negatives
    /// to 0. When Max is below Min, Min wins: Min 50, Max 20 gives 50.
    /// </summary>
    public static GridLength Pixels(float value) => new(value, GridUnitType.Pixel);
    public static GridLength Star(float weight = 1f) => new(weight, GridUnitType.Star);
    public static GridLength Auto => new(0f, GridUnitType.Auto);

    /// <summary>Clamped to [<see cref="Min"/>, <see cref="Max"/>].</summary>
    public float ClampSize(float size) => Math.Clamp(size, Min, Math.Max(Min, Max));
}
