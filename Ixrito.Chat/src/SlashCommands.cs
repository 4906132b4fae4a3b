using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Chat;

/// <summary>
/// The slash-command vocabulary. The popup filters it as the user types after the "/", and an empty Send
/// intercepts a matching name out of the composer and runs the command instead of a model call.
/// </summary>
public static class SlashCommands
{
    public static readonly IReadOnlyList<SlashCommand> All =
    [
        new("/models", "pick the pane's model", true),
        new("/agents", "pick the pane's agent", true),
        new("/iterate", "re-run with critique", true),
        new("/clear", "reset the transcript", true),
        new("/debug", "raw request/response", false),
    ];

    /// <summary>The names of the commands visible by default.</summary>
    public static IReadOnlyList<string> Defaults => [.. All.Where(static c => c.DefaultVisible).Select(static c => c.Name)];

    /// <summary>The populated slash menu: the commands whose name is in the allowed list, in menu order.</summary>
    public static IReadOnlyList<SlashCommand> Visible(IReadOnlyList<string>? allowed)
    {
        // A null list means the defaults apply; an empty list is kept as is and yields an empty
        // menu.
        var set = allowed is null ? Defaults.ToHashSet(StringComparer.Ordinal) : allowed.ToHashSet(StringComparer.Ordinal);
        // Filtering All rather than the allowed list keeps the fixed menu order, drops unknown
        // names and drops duplicates.
        return [.. All.Where(c => set.Contains(c.Name))];
    }

    /// <summary>Whether a composer's whole text names one of the commands.</summary>
    public static bool IsCallable(string name) => All.Any(c => string.Equals(c.Name, name, StringComparison.Ordinal));
}
