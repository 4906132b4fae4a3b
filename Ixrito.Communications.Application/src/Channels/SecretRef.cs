namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// Where a secret lives. Never the value. (§5.1)
///
/// Typed rather than a bare key string. (§4.3 Key names.)
/// </summary>
public readonly record struct SecretRef(string Key)
{
    /// <summary>
    /// A default SecretRef has a null Key, so it counts as not set.
    /// </summary>
    public bool IsSet => !string.IsNullOrEmpty(Key);
    public override string ToString() => IsSet ? "secret:" + Key : "(not set)";
}

/// <summary>
/// What the form may show without ever holding the secret — <b>Secret hint</b>. (UX § Design tokens.)
/// </summary>
public sealed record SecretHint
{
    public SecretHint(string? lastFour, DateTimeOffset setAt)
    {
        // Null means no hint; an empty string or any other length throws.
        if (lastFour is not null && lastFour.Length != 4)
        {
            throw new ArgumentException("A secret hint is exactly four characters, or none.", nameof(lastFour));
        }

        LastFour = lastFour;
        SetAt = setAt;
    }

    public string? LastFour { get; }
    public DateTimeOffset SetAt { get; }

    /// <summary>
    /// A nine-character value yields its last four; eight or fewer leave LastFour null.
    /// </summary>
    public static SecretHint Capture(string value, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Eight characters covers most provider keys; shorter values show none rather than echo a
        // large fraction of the whole of a short key.
        return new SecretHint(value.Length > 8 ? value[^4..] : null, at);
    }
}
