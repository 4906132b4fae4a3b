/*
 * Holds the fixed data behind the advanced settings: the experiment toggles, log level names,
 * captions and the second-bounds for timeouts and probes. It also has two helpers that turn user
 * input into safe values: a log level name and a clamped number of seconds.
 */
namespace Ixrito.Chat;

/// <summary>A keyed, labelled experiment toggle.</summary>
public record Experiment(string Key, string Label);

public static class AdvancedSettings
{
    /// <summary>The experiments, in declared order.</summary>
    public static readonly IReadOnlyList<Experiment> Experiments =
    [
        new("splitView", "Split view"),
        new("inlineFormRendering", "Inline form rendering (render_form)"),
        new("voiceInput", "Voice input"),
    ];
    public static readonly IReadOnlyList<string> LogLevels = ["Trace", "Debug", "Information", "Warning", "Error"];

    public const string RawLoggingCaption = "Raw logging writes prompts verbatim to disk — off by default, and it never records API keys.";
    public static readonly IReadOnlyList<string> ResetKeeps = ["Accounts", "sessions", "staged prompts"];
    public const int MinTimeout = 5, MaxTimeout = 3600;
    public const int MinProbe = 5, MaxProbe = 3600;

    /// <summary>
    /// All but the last entry are joined with commas and the last is added after "and", giving
    /// "Accounts, sessions and staged prompts are kept." This needs at least one entry, since
    /// `[^1]` throws on an empty list.
    /// </summary>
    public static string ResetCaption =>
        $"{string.Join(", ", ResetKeeps.Take(ResetKeeps.Count - 1))} and {ResetKeeps[^1]} are kept. Confirmation dialog first.";

    /// <summary>Unknown or absent level → Information.</summary>
    public static string NormaliseLevel(string? level) =>
        LogLevels.FirstOrDefault(l => string.Equals(l, level, StringComparison.OrdinalIgnoreCase)) ?? "Information";

    /// <summary>No number or a negative one keeps the current value; otherwise round and clamp.</summary>
    public static int ParseSeconds(string text, int current, int min, int max)
    {
        var n = Numeric.FirstNumber(text ?? "");
        // The current value is clamped too, so a stored value outside the bounds comes back into
        // range.
        if (n is null || n.Value < 0) return Math.Clamp(current, min, max);
        // Math.Round rounds halves to even. With bounds 5 and 3600, 6.5 becomes 6, 7.5 becomes 8
        // and 5000 becomes 3600.
        return (int)Math.Clamp(Math.Round(n.Value), min, max);
    }
}
