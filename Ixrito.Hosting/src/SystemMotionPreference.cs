using System;
using System.Diagnostics;

namespace Ixrito.Hosting;

/// <summary>
/// Ask the operating system whether the user has asked for reduced motion, once, when first asked.
/// </summary>
/// <remarks>
/// Only macOS is queried, reading the reduceMotion preference through <c>defaults</c>; on every other platform, and whenever the query
/// fails, the answer is "no".
/// </remarks>
public sealed class SystemMotionPreference : IMotionPreference
{
    private readonly Lazy<bool> _reduce;

    public SystemMotionPreference() : this(Query) { }

    /// <summary>TEST CALLER ONLY. The platform reader is the seam, not the cache: the probe is injected so the caching is provable
    /// everywhere.</summary>
    public SystemMotionPreference(Func<bool> query)
    {
        // Lazy's default mode is thread-safe, so concurrent first reads run the query only once
        // and share the result.
        _reduce = new Lazy<bool>(query);
    }

    public bool ReduceMotion => _reduce.Value;

    // Truthy spellings macOS may write the preference in: 1, true, or YES.
    private static bool Query()
    {
        if (!OperatingSystem.IsMacOS())
        {
            // No platform reader here: no reduced-motion preference is assumed.
            return false;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo("defaults", "read com.apple.universalaccess reduceMotion")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return false;
            }
            // Output is read to the end before waiting, so a full pipe cannot stall the child
            // while WaitForExit waits on it.
            var output = process.StandardOutput.ReadToEnd();
            // The timeout is 2000 ms; a hung child is killed along with its process tree, and the
            // answer is no.
            if (!process.WaitForExit(2000))
            {
                try { process.Kill(true); } catch { /* already gone */ }
                return false;
            }
            // The `and` and `or` patterns bind tighter than &&, so a non-zero exit is false
            // whatever the output says.
            return process.ExitCode == 0 && output.Trim() is "1" or "true" or "YES";
        }
        catch
        {
            // No defaults binary or no permission to run it: treat as no preference.
            return false;
        }
    }
}
