using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrito.Monitor.Application;

/// <summary>
/// What makes two faults the same fault: the exception type and the frames that raised it. The
/// file/line suffixes a debug build prints (" in /src/X.cs:line 42") are left out, so a rebuild
/// that moves a line does not split one group into two; the message is left out too, because it
/// carries the values of one occurrence.
/// </summary>
public static class FaultFingerprint
{
    /// <summary>The fingerprint of <paramref name="type"/> raised from <paramref name="stackTrace"/>:
    /// 16 lowercase hex characters. A fault with no stack trace is fingerprinted by its type alone.</summary>
    public static string Of(string type, string? stackTrace)
    {
        var text = new StringBuilder(type ?? "");
        foreach (var line in (stackTrace ?? "").Split('\n'))
        {
            var frame = FileSuffix.Replace(line.Trim(), "");
            if (frame.Length > 0) text.Append('\n').Append(frame);
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..16];
    }

    private static readonly Regex FileSuffix = new(@" in .*:line \d+$", RegexOptions.Compiled);
}
