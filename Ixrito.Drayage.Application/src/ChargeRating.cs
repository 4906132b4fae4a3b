using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Prices a quote's charge lines against the drayage rate schedule owned by
/// <c>docs/rating.md</c>.
/// </summary>
/// <remarks>
/// <para>
/// Each line is priced across <b>both</b> ends at once — origin and destination —
/// resolved in a single query (rating.md §3), with the quote's lane supplying the
/// ends, mileage, and port code, and the charge code supplying the category. The
/// transport ends are already provable on a <c>TL</c> line (QT-TA-13/14); with this
/// service the line's amount and provenance become a computed fact too: the price
/// is named rate TABLE × RateLine, resolved server-side, never typed (rating.md §4.1).
/// </para>
/// <para>
/// Three outcomes per line: <b>rated</b> (one in-validity match of an applying
/// table), <b>unrated</b> (every refusal is structural — nothing applies at those
/// ends, or no contracted surcharge covers the request, rating.md §6.1), or
/// <b>a pick</b> (applying tables disagree, and nothing user-driven separates them;
/// the estimator chooses among the candidates, rating.md §6.2).
/// </para>
/// </remarks>
public sealed class ChargeRating
{
    // ── Service ───────────────────────────────────────────────────────────────

    private readonly RateResolver _resolver;
    private readonly IChargeStore _charges;
    private readonly IQuoteStore _quotes;
    private readonly ILaneStore _lanes;
    private readonly IChargeCodeDirectory _chargeCodes;
    private readonly IQuoteContainerStore? _quoteContainers;
    private readonly TimeProvider _clock;

    public ChargeRating(
        RateResolver resolver,
        IChargeStore charges,
        IQuoteStore quotes,
        ILaneStore lanes,
        IChargeCodeDirectory chargeCodes,
        IQuoteContainerStore? quoteContainers = null,
        TimeProvider? clock = null)
    {
        _resolver = resolver;
        _charges = charges;
        _quotes = quotes;
        _lanes = lanes;
        _chargeCodes = chargeCodes;
        _quoteContainers = quoteContainers;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>One quote's lines, priced: each one's new amount where a single rate carries it.</summary>
    /// <remarks>
    /// A line whose container has no recorded size is rated against the quote's equipment,
    /// so a line is never left unpriced because its per-container record went.
    /// </remarks>
    public async Task<(IReadOnlyList<LineRating> Ratings, string? Refusal)> RateQuoteAsync(
        string quoteRef,
        CancellationToken ct = default)
    {
        // A blank reference is treated as a missing quote, without querying the store.
        var quote = string.IsNullOrWhiteSpace(quoteRef) ? null : await _quotes.GetAsync(quoteRef, ct).ConfigureAwait(false);
        if (quote is null)
            return ([], NoQuote);

        // Only lines that are still derived, cost and unrated are repriced, so a line already
        // priced or chosen by the estimator is never overwritten by a rerun.
        var lines = (await _charges.ForOwnerAsync(ChargeOwnerKind.Quote, quote.Ref, ct).ConfigureAwait(false))
            .Where(IsUnrated)
            .ToList();
        // With nothing left to rate, the result is empty and carries no refusal, which callers can
        // tell apart from a missing quote.
        if (lines.Count == 0)
            return ([], null);

        // Sizes are keyed by container id, with ordinal comparison. When no container store is
        // given, every line falls back to the quote's equipment.
        var sizes = _quoteContainers is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : (await _quoteContainers.ListAsync(ct).ConfigureAwait(false))
                .Where(c => c.QuoteRef == quote.Ref)
                .ToDictionary(c => c.Id, c => c.Size, StringComparer.Ordinal);
        var ratings = await Rate(
            quote.LaneCode,
            quote.CustomerOrganizationId,
            lines.Select(l => new RatingInput(
                l.Id,
                l.ChargeCodeId,
                l.Qty,
                sizes.GetValueOrDefault(l.ContainerLineId, quote.Equipment))).ToList(),
            ct).ConfigureAwait(false);

        var saved = new List<LineRating>();
        // Zip pairs each line with the result Rate produced for it, which relies on Rate keeping
        // the input order and yielding exactly one result per line; filtering or reordering inside
        // Rate would misprice lines.
        foreach (var (line, (result, pick)) in lines.Zip(ratings))
        {
            // A line that was not priced keeps its previous Rate and Amount, and only its
            // provenance is rewritten. A priced line's Amount is Qty × rate, so Qty 3 at a rate of
            // 120 gives 360.
            await _charges.SaveAsync(
                line with { Rate = result.Rate ?? line.Rate, Amount = result.Rate is { } r ? line.Qty * r : line.Amount, Provenance = result.Provenance },
                ct).ConfigureAwait(false);
            saved.Add(new LineRating(line.Id, pick, result.Refusal));
        }

        return (saved, null);
    }

    /// <summary>
    /// One lane's lines, priced: each one's rate and its provenance, with the refusal kept
    /// aside for a line that was not priced.
    /// </summary>
    public async Task<IReadOnlyList<RatedLine>> RateLinesAsync(
        string laneCode,
        string customerOrganizationId,
        IReadOnlyList<RatingInput> lines,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var all = new List<RatedLine>();
        all.AddRange((await Rate(laneCode, customerOrganizationId, lines, ct).ConfigureAwait(false)).Select(r => r.Line));
        return all;
    }

    private async Task<IReadOnlyList<(RatedLine Line, RateResolution? Single)>> Rate(
        string? laneCode,
        string? customer,
        IReadOnlyList<RatingInput> lines,
        CancellationToken ct)
    {
        // An empty input returns before the lane lookup, so an unknown lane goes unreported when
        // there are no lines.
        if (lines.Count == 0)
            return [];

        // A blank or unknown lane refuses every line the same way, before any charge code or
        // resolver lookup is made.
        var lane = string.IsNullOrWhiteSpace(laneCode) ? null : await _lanes.GetAsync(laneCode, ct).ConfigureAwait(false);
        if (lane is null)
        {
            var blank = new List<(RatedLine, RateResolution?)>();
            blank.AddRange(lines.Select(l => (new RatedLine(l.Row, null, NoLane, Refusal: NoLane), (RateResolution?)null)));
            return blank;
        }

        // Charge codes are fetched once per distinct id. An id with no code in the directory is
        // sent to the resolver as the raw id itself.
        var codes = await _chargeCodes.ByIdsAsync(lines.Select(l => l.ChargeCodeId).Distinct().ToList(), ct).ConfigureAwait(false);
        var codeById = codes.ToDictionary(c => c.Id, c => c.Code, StringComparer.Ordinal);

        // Applicability is dated against today, the same day a rating is effective as.
        var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        var (origin, destination) = Ends(lane);
        var byKey = new List<(RatedLine, RateResolution?)>();

        foreach (var line in lines)
        {
            var resolved = await _resolver.ResolveAsync(new RateQuery(
                origin,
                destination,
                codeById.GetValueOrDefault(line.ChargeCodeId, line.ChargeCodeId),
                customer,
                today,
                line.Equipment,
                lane.Miles is { } m ? m : null), ct: ct).ConfigureAwait(false);

            // A single match wins even if candidates exist; a pick needs both NeedsPick and a
            // non-null candidate list, and anything else falls through to an unrated line carrying
            // the resolver's refusal.
            byKey.Add(resolved switch
            {
                { Resolution: { } one } => (
                    new RatedLine(line.Row, one.Amount, RatedBy(one.RateId), Candidates: [one]),
                    (RateResolution?)one),
                { NeedsPick: true, Candidates: { } close } => (
                    new RatedLine(line.Row, null, ToPick(close.Count), Candidates: close),
                    null),
                _ => (
                    new RatedLine(line.Row, null, $"{UnratedPrefix} — {resolved.Refusal}", Refusal: resolved.Refusal),
                    null),
            });
        }

        return byKey;
    }

    /// <summary>
    /// The two ends a lane names, in the shapes the rating key speaks. An empty terminal
    /// is carried as an empty string, not omitted: every drayage rate names both ends,
    /// and a narrower query is refused rather than left to match a miscended one.
    /// </summary>
    public static (RatePlace Origin, RatePlace Destination) Ends(Lane lane)
    {
        ArgumentNullException.ThrowIfNull(lane);
        // The origin is always a terminal together with the lane's port code; only the destination
        // shape varies.
        var origin = new RatePlace("", TerminalId: lane.OriginTerminalId, PortLocode: lane.PortLocode);

        // A Zone destination is a zone; every other destination kind is treated as a
        // terminal.
        return lane.DestinationKind == LaneDestinationKind.Zone
            ? (origin, new RatePlace("", ZoneId: lane.DestinationRef))
            : (origin, new RatePlace("", TerminalId: lane.DestinationRef));
    }

    // ── Provenance (rating.md §4.1, §6.3) ─────────────────────────────────────

    /// <summary>How an unpriced line's provenance begins, so a grid can show it.</summary>
    public const string UnratedPrefix = "Unrated";

    /// <summary>The provenance of a priced line: the table it came from.</summary>
    public static string RatedBy(string rateId) => $"Rated by {rateId}";

    /// <summary>The provenance of a line left to the estimator to resolve (rating.md §6.2).</summary>
    public static string ToPick(int candidates) => $"{UnratedPrefix} — {candidates} rates price this line; pick one";

    public const string NoQuote = "That quote does not exist.";

    public const string NoLane =
        $"{UnratedPrefix} — the quote names no lane, so there is nothing to rate from.";

    /// <summary>
    /// The estimator's choice among a line's candidates (rating.md §6.2). The choice is
    /// recorded as the rate's provenance — "a reason is recorded" (CH-PD-3) — and the
    /// line's figure is the chosen table's, exactly as a table's own suggestion is.
    /// </summary>
    public static RatedLine Picked(RatedLine line, RateResolution candidate)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(candidate);
        // The candidate must be in the line's own candidate list, using the list's Contains
        // equality, so a rate from some other line or a later query cannot be recorded as the
        // pick.
        if (line.Candidates is not { } close || !close.Contains(candidate))
            throw new ArgumentException($"{candidate.RateId} is not one of this line's candidates.", nameof(candidate));

        // The picked line carries no candidates or refusal, so it cannot be picked again and is no
        // longer a pick.
        return new RatedLine(line.Key, candidate.Amount, RatedBy(candidate.RateId));
    }

    /// <summary>
    /// A line the rating has not resolved: still pending, an income, and carrying the provenance
    /// the rule writes when it refuses (rating.md §6.1, §6.3).
    /// </summary>
    public static bool IsUnrated(Charge line) =>
        line.State == ChargeState.Pending
            && line.Direction == ChargeDirection.Income
            && line.Provenance.StartsWith(UnratedPrefix, StringComparison.Ordinal);
}
