namespace Ixrito.Chat.Storage;

/// <summary>Keeps a stored setting inside the range the settings page offers.</summary>
public static class SettingsBounds
{
    /// <summary>
    /// <paramref name="value"/> clamped to <paramref name="min"/>..<paramref name="max"/>; a value
    /// that is not a number at all (NaN or infinite, as a hand-edited file can hold) becomes
    /// <paramref name="fallback"/>.
    /// </summary>
    public static float Clamp(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary><paramref name="value"/> clamped to <paramref name="min"/>..<paramref name="max"/>.</summary>
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
}
