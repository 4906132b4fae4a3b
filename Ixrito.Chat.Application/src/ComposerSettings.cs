namespace Ixrito.Chat;

/// <summary>The composer's settings as the settings page reads them.</summary>
public static class ComposerSettings
{
    /// <summary>The fewest and most lines the entry may grow to before it scrolls.</summary>
    public const int MinLines = 2, MaxLines = 24;

    /// <summary>
    /// The typed line count, rounded and clamped to <see cref="MinLines"/>..<see cref="MaxLines"/>;
    /// text with no number, or a negative one, keeps <paramref name="current"/>.
    /// </summary>
    public static int ParseLines(string text, int current) =>
        AdvancedSettings.ParseSeconds(text, current, MinLines, MaxLines);
}
