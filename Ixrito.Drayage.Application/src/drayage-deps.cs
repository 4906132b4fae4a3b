namespace Ixrito.Drayage.Application
{
    /// <summary>The one resolved rate. Amount is a line basis cost in the tariff currency.</summary>
    public sealed record RateResolution(string RateId, string TariffId, int Rank, RateEndpoint MatchedEnd, PriceBasis Basis, decimal Amount);

    /// <summary>A non-throwing result: null Resolution with Refusal is a refusal; null Resolution and Refusal with two or more Candidates is a
    /// tie requiring an explicit pick.</summary>
    public sealed record RateResolved(RateResolution? Resolution, string? Refusal, IReadOnlyList<RateResolution>? Candidates = null)
    {
        /// <summary>
        /// Candidates also holds the single match, so its count of one keeps NeedsPick false.
        /// </summary>
        public static RateResolved Of(RateResolution resolution) => new(resolution, null, [resolution]);
        public static RateResolved Refused(string why) => new(null, why);
        /// <summary>
        /// NeedsPick is true only if the list has two or more entries; an empty or single-entry
        /// list gives neither a pick nor a refusal.
        /// </summary>
        public static RateResolved Pick(IReadOnlyList<RateResolution> candidates) => new(null, null, candidates);

        /// <summary>True when the outcome is an operator pick rather than a refusal.</summary>
        public bool NeedsPick => Resolution is null && Refusal is null && (Candidates?.Count ?? 0) > 1;
    }
}
