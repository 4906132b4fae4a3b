using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// Carries a routing key in the mailbox of the envelope-from address, so a
/// reply can be routed back to its conversation.
///
/// <para>Plus addressing tags the local part with a tag and a message id:</para>
///
/// <c>comms+&lt;tag&gt;.&lt;message-id&gt;@&lt;domain&gt;</c>
///
/// <para>Inbound parses the tag and routes on it. Note the absence of any
/// authenticity claim — anyone can forge the tag, which is why reply routing
/// is never security-sensitive.</para>
/// </summary>
public static class ReturnPath
{
    public const char Separator = '+';

    public static string Stamp(string envelopeFrom, string tag, string messageId)
    {
        var at = envelopeFrom.IndexOf('@');
        // The message id goes after the first dot, so a tag must not contain a dot or it will be
        // split on read.
        if (at < 0) throw new ArgumentException($"'{envelopeFrom}' is not an address.", nameof(envelopeFrom));

        var local = envelopeFrom[..at];
        var domain = envelopeFrom[at..];
        return $"{local}{Separator}{tag}.{messageId}{domain}";
    }

    public static string? TagOf(string address)
    {
        var at = address.IndexOf('@');
        var local = at < 0 ? address : address[..at];
        var plus = local.IndexOf(Separator);
        // A trailing '+' carries no tag, and neither does an empty segment such as "+.42", which
        // the last check rejects.
        if (plus < 0 || plus == local.Length - 1) return null;

        var rest = local[(plus + 1)..];
        var dot = rest.IndexOf('.');
        var tag = dot < 0 ? rest : rest[..dot];
        return tag.Length == 0 ? null : tag;
    }

    public static string? MessageIdOf(string address)
    {
        var at = address.IndexOf('@');
        var local = at < 0 ? address : address[..at];
        var plus = local.IndexOf(Separator);
        if (plus < 0) return null;

        var rest = local[(plus + 1)..];
        var dot = rest.IndexOf('.');
        // Everything after the first dot is the id, dots included. For example, "a+t.4.2@x" gives
        // "4.2".
        return dot < 0 || dot == rest.Length - 1 ? null : rest[(dot + 1)..];
    }

    /// <summary>
    /// Which module a tag is for. Rules are tried in their order and the first
    /// whose tag matches (ignoring case) wins.
    /// </summary>
    public static string? Route(string address, IEnumerable<Messages.RoutingRule> rules)
    {
        var tag = TagOf(address);
        if (tag is null) return null;

        // Sorting by Order here means callers may pass the rules in any sequence. With equal Order
        // values, the input order decides which rule wins.
        foreach (var rule in rules.OrderBy(r => r.Order))
            if (string.Equals(rule.Tag, tag, StringComparison.OrdinalIgnoreCase))
                return rule.Module;

        return null;
    }
}
