namespace Ixrito.Drayage.Application;

/// <summary>One line asked to be rated (<see cref="ChargeRating.RateLinesAsync"/>).</summary>
/// <param name="Row">The caller's key for the line; the rated line comes back under it.</param>
/// <param name="ChargeCodeId">The line's charge code.</param>
/// <param name="ContainerCount">How many containers the line is for.</param>
/// <param name="Equipment">The equipment the line moves, or empty for any.</param>
public sealed record RatingInput(string Row, string ChargeCodeId, decimal ContainerCount, string Equipment);

/// <summary>
/// One line, rated: its rate where a single rate carries it, and its provenance. A line left to the estimator
/// carries the candidates to pick among; an unpriced line carries the refusal.
/// </summary>
/// <param name="Key">The caller's key for the line (<see cref="RatingInput.Row"/>).</param>
/// <param name="Rate">The rate, or null when the line was not priced.</param>
/// <param name="Provenance">How the rate came about, or why there is none.</param>
/// <param name="Candidates">The rates that price the line.</param>
/// <param name="Refusal">Why the line was not priced.</param>
public sealed record RatedLine(
    string Key,
    decimal? Rate,
    string Provenance,
    IReadOnlyList<RateResolution>? Candidates = null,
    string? Refusal = null);

/// <summary>One charge line of a quote after <see cref="ChargeRating.RateQuoteAsync"/>.</summary>
/// <param name="ChargeId">The charge line.</param>
/// <param name="Resolution">The single rate that priced it, or null.</param>
/// <param name="Refusal">Why it was not priced, or null.</param>
public sealed record LineRating(string ChargeId, RateResolution? Resolution, string? Refusal);
