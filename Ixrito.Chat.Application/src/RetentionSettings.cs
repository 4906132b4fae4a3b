namespace Ixrito.Chat;

/// <summary>
/// The data-retention boxes: how long sessions are kept and how big the attachment cache may grow,
/// written as the settings page shows them and read back from what was typed.
/// </summary>
public static class RetentionSettings
{
    /// <summary>The most days a session can be kept before "forever".</summary>
    public const int MaxKeepDays = 36500;

    /// <summary>The largest attachment cache, in MB.</summary>
    public const int MaxCacheMb = 512 * 1024;

    /// <summary>
    /// Days to keep sessions. "forever", "never" (as in never delete) or 0 keep them for good;
    /// a number counts days, or weeks, months or years when the text says so ("2 weeks" is 14).
    /// Text with no number keeps <paramref name="current"/>.
    /// </summary>
    public static int ParseKeepDays(string text, int current)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.StartsWith("forever") || t.StartsWith("never") || t == "keep") return 0;
        var n = Numeric.FirstNumber(t);
        if (n is null || n.Value < 0) return current;
        var days = t.Contains("year") ? n.Value * 365
            : t.Contains("month") ? n.Value * 30
            : t.Contains("week") ? n.Value * 7
            : n.Value;
        return (int)Math.Clamp(Math.Round(days), 0, MaxKeepDays);
    }

    /// <summary>
    /// The cache limit in MB. A number is MB unless the text says GB ("2 GB" is 2048); text with no
    /// number keeps <paramref name="current"/>.
    /// </summary>
    public static int ParseCacheMb(string text, int current)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        var n = Numeric.FirstNumber(t);
        if (n is null || n.Value < 0) return current;
        var mb = t.Contains("gb") || t.Contains("gib") ? n.Value * 1024 : n.Value;
        return (int)Math.Clamp(Math.Round(mb), 0, MaxCacheMb);
    }

    /// <summary>"Forever" for 0, else "1 day" or "N days".</summary>
    public static string DescribeKeep(int days) =>
        days <= 0 ? "Forever" : days == 1 ? "1 day" : $"{days} days";

    /// <summary>Whole gigabytes as "N GB", anything else as "N MB".</summary>
    public static string DescribeCache(int mb) =>
        mb >= 1024 && mb % 1024 == 0 ? $"{mb / 1024} GB" : $"{mb} MB";
}
