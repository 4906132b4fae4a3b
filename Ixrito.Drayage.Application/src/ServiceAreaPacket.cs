using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Drayage.Application;

/// <summary>
/// A geocoded US city / census-designated place, carrying the industrial-geography identifiers the
/// port & market profiles hang off — CBSA (the metro an importer thinks in), state (the BOL-reporter
/// precision wall), the geoid (the resolved-location join key), and UN/LOCODE where one exists.
/// Built by the Geo module from the Census Gazetteer ⋈ TIGER/Line ⋈ the reference rollups.
/// This is the ingested catalog entry the matcher selects over.
/// </summary>
public sealed record ServiceAreaCity(
    string PlaceGeoid,        // 7-char Census geoid of the PLACE (Census ID /890 lands here)
    string Name,              // "Northlake"
    string State,             // "IL" — the BOL-reporter precision wall: dated Buffalo -> state=NY
    string County,            // "Cook County"
    string CountyGeoid,       // 5-char geoid
    string Cbsa,              // "16980" — the metro key rule Scopes and importer routing use
    string CbsaTitle,         // "Chicago-Naperville-Elgin, IL-IN-WI" — abbreviated at the display edge
    double Latitude,
    double Longitude,
    bool IsCdp,               // census-designated place
    string? Locode = null)    // UN/LOCODE where one exists, e.g. "USLAX"
{
    /// <summary>"Northlake, IL" — the row display.</summary>
    public string Label => $"{Name}, {State}";
}

/// <summary>One row of the ingested metro catalog — a CBSA packet the geo services Scope rules over.</summary>
public sealed record ServiceAreaMarket(string Cbsa, string Title);

/// <summary>One row of the ingested county catalog — what the service-area review picks from.</summary>
public sealed record ServiceAreaCounty(string Geoid, string Name, string State);

/// <summary>
/// One place the matcher resolved, plus WHY it's in the picture — the one or two rule names that
/// caught it, already deduped and ordered by what matters most (/190 TBD-3). Never an empty Reasons.
/// </summary>
public sealed record ServiceAreaMember(ServiceAreaCity City, IReadOnlyList<string> Reasons);

/// <summary>
/// The reactive result of "show me the captured places" — the heterogeneous mixture (metro-wide
/// CBSA rules + explicit city lists) resolved and flattened to the deterministic union of
/// <see cref="ServiceAreaCity"/>, plus the rows on the resolved/captured boundary (the honest gap)
/// and — per fork /190 TBD-3 — the per-city WHY and WHAT IT WOULD BRING IN for those gap rows.
/// </summary>
public sealed record ServiceAreaListing(
    IReadOnlyList<ServiceAreaRule> Rules,                  // the fold input — every rule, incl. #unresolved
    IReadOnlyList<ServiceAreaMember> Cities,              // matched places WITH reasons — editor popup rows
    IReadOnlyList<ServiceAreaCity> Excluded,               // rows held back (#unresolved, unmatched city)
    string? Note,                                           // resolved/captured boundary message
    IReadOnlyDictionary<string, IReadOnlyList<string>>? ExcludedReasons = null)
{
    /// <summary>
    /// For the popup's gap panel (view spec §4.7): the rule names on a held-back rule that name this
    /// city inadvertently — or none, which is the "add it to the service area" case. Empty rather
    /// than null when there's nothing (or no map was supplied).
    /// </summary>
    public IReadOnlyList<string> WouldBringIn(string placeGeoid) =>
        ExcludedReasons?.GetValueOrDefault(placeGeoid) ?? Array.Empty<string>();

    /// <summary>
    /// Builds a listing with no rules, no matched places and nothing held back, carrying only the
    /// optional note. ExcludedReasons is left null, so WouldBringIn returns an empty list for any
    /// geoid rather than throwing. The Footer pluralizes on anything but exactly one, so an empty
    /// listing reads "0 cities in your service area · 0 rules".
    /// </summary>
    public static ServiceAreaListing Empty(string? note = null) =>
        new(Array.Empty<ServiceAreaRule>(), Array.Empty<ServiceAreaMember>(), Array.Empty<ServiceAreaCity>(), note);

    /// <summary>The recap-card footer line, exactly — "120 cities in your service area · 4 rules".</summary>
    public string Footer => $"{Cities.Count} {(Cities.Count == 1 ? "city" : "cities")} "
                          + $"in your service area · {Rules.Count} {(Rules.Count == 1 ? "rule" : "rules")}";
}
