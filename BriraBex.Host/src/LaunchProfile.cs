namespace BriraBex.Application;

/// <summary>
/// The launch vocabulary every BriraBex program shares: <c>--data-dir &lt;dir&gt;</c>,
/// <c>--allow-remote</c> and <c>--db &lt;connection&gt;</c>, plus the flags a host adds of its own.
/// Anything else on the command line is refused.
/// </summary>
public sealed record LaunchProfile(string? DataDir, bool AllowRemote, string? Database)
{
    /// <summary>The shared flags that take a value.</summary>
    public static IReadOnlyList<string> ValueFlags { get; } = [DrayageAppOptions.DataDirFlag, "--db"];

    /// <summary>The shared flags that stand alone.</summary>
    public static IReadOnlyList<string> Switches { get; } = [DrayageAppOptions.AllowRemoteFlag];

    /// <summary>Reads the shared flags; throws <see cref="ArgumentException"/> on an unknown flag, a stray
    /// argument, a flag given twice, or a value flag without its value.</summary>
    public static LaunchProfile FromCommandLine(IReadOnlyList<string> args, IReadOnlyList<string> hostFlags)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(hostFlags);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (ValueFlags.Contains(arg, StringComparer.Ordinal))
            {
                if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal) || args[i + 1].Length == 0)
                    throw new ArgumentException($"'{arg}' needs a value.");
                if (!values.TryAdd(arg, args[++i]))
                    throw new ArgumentException($"'{arg}' is given twice.");
            }
            else if (Switches.Contains(arg, StringComparer.Ordinal) || hostFlags.Contains(arg, StringComparer.Ordinal))
            {
                if (!seen.Add(arg))
                    throw new ArgumentException($"'{arg}' is given twice.");
            }
            else if (arg.StartsWith('-'))
            {
                throw new ArgumentException(
                    $"'{arg}' is not a flag of this program. Known: {string.Join(", ", ValueFlags.Concat(Switches).Concat(hostFlags))}.");
            }
            else
            {
                throw new ArgumentException($"'{arg}' is not expected here: every argument is a flag.");
            }
        }
        return new LaunchProfile(
            values.GetValueOrDefault(DrayageAppOptions.DataDirFlag),
            seen.Contains(DrayageAppOptions.AllowRemoteFlag),
            values.GetValueOrDefault("--db"));
    }
}
