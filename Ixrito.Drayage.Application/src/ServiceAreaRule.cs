using System;

namespace Ixrito.Drayage.Application;

/// <summary>A service-area override: a market, a county, a radius around an anchor, or an individually added point.</summary>
public sealed record ServiceAreaRule(ServiceAreaRuleKind Kind, string Key, string Label, int? Miles = null,
    string Anchor = "", string AnchorKind = "", DateTimeOffset? AddedAt = null, string AddedBy = "")
{
    public const string Individually = "added individually";

    /// <summary>
    /// Lowercased kind plus Key, e.g. County and "12" give "county:12"; the same kind and key
    /// always give the same Id.
    /// </summary>
    public string Id => $"{Kind.ToString().ToLowerInvariant()}:{Key}";

    public string What => Kind == ServiceAreaRuleKind.Radius ? $"{Miles} mi of {Anchor}" : Label;

    /// <summary>
    /// Any kind other than the three listed falls to Individually.
    /// </summary>
    public string Reason => Kind switch
    {
        ServiceAreaRuleKind.Market => $"{Label} CBSA",
        ServiceAreaRuleKind.County => Label,
        ServiceAreaRuleKind.Radius => $"{Miles} mi of {Anchor}",
        _ => Individually,
    };
}
