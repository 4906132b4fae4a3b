namespace Ixrito.Markup;

/// <summary>
/// Where a patch meets the world it was patched into (CXM-100): a <c>{token}</c> names a value
/// the client cannot know and the host resolves at render — chrome from the strip, the title
/// from the page model, timestamps and prices formatted at render. A patch that hardcodes a
/// colour bakes the host's chrome in; a patch that leaves chrome to the host cannot — so these
/// are primitives, and every consumer of ixrito (Studio's Patch Gallery included) gets them
/// free. The engine never branches on <see cref="SampleHostValues.Tokens"/>: a token travels through serialize
/// and lift byte-exactly, and a render without a host shows the token itself.
/// </summary>
public static class HostValues
{
    /// <summary>Whether the value is a host token — <c>{…}</c>, the one shape an engine subclause
    /// trusts (<see cref="PatchValues.SubclauseOf"/>): a patch leaf no value can collide with.</summary>
    public static bool IsToken(string? value) => value is { Length: > 2 } && value[0] == '{' && value[^1] == '}';

    /// <summary>The host's answer for a token, or the token itself when nothing answers. Shapes
    /// (crumbs, commands, status) fold to their render text; scalars pass through.</summary>
    public static string Resolve(string? value, IHostValues? host)
    {
        // A null value renders as empty text, never as a token, so callers can pass an absent leaf
        // straight through.
        if (value is null) return "";
        if (!IsToken(value)) return value;
        // A host that answers null yields empty text, not the token; a shape Caption does not know
        // (neither crumbs, commands nor status) also folds to empty rather than throwing.
        return ResolveValue(value, host) is { } answer ? (answer as string ?? Caption(answer) ?? "") : "";
    }

    /// <summary>The host's answer in its own shape — the crumb list, the command deck, the
    /// status — for the one consumers that need structure, never text.</summary>
    public static object? ResolveValue(string? value, IHostValues? host)
    {
        // Non-token text returns as the same string, so callers can feed every leaf through here
        // without testing IsToken first.
        if (value is null || !IsToken(value)) return value;
        // With no host, the standardized sample answers so the patched tree still reads true (CXM-120/040).
        return (host ?? SampleHostValues.Instance).Resolve(value);
    }

    /// <summary>One caption for a shape, when a host answers one without the consumer saying how:
    /// crumb labels join ›, command labels join ·, a status's label (else its key).</summary>
    static string? Caption(object shape) => shape switch
    {
        IEnumerable<HostCrumb> crumbs => string.Join(" › ", crumbs.Select(c => c.Label)),
        IEnumerable<HostCommand> commands => string.Join(" · ", commands.Select(c => c.Label)),
        HostStatus status => status.Label ?? status.Current,
        _ => null,
    };
}
