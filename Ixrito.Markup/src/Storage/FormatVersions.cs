using System;

namespace Ixrito.Markup.Storage;

/// <summary>
/// The definition format contract (spec §16.5): the runtime supports versions
/// <see cref="Floor"/> through <see cref="Current"/>; records carry their
/// exact format version.
/// </summary>
public static class FormatVersions
{
    /// <summary>The format version this runtime writes for new versions.</summary>
    public const int Current = 1;

    /// <summary>The oldest format version this runtime can still read.</summary>
    public const int Floor = 1;

    /// <summary>
    /// Normalizes a v(n) <c>form.json</c> body to the current format: anything at
    /// or above the floor passes through unchanged; anything below it is rejected.
    /// </summary>
    public static string UpgradeFormJson(string formJson, int fromVersion)
        => fromVersion >= Floor
            ? formJson
            : throw new NotSupportedException($"Definition format v{fromVersion} is below the supported floor (v{Floor}).");
}
