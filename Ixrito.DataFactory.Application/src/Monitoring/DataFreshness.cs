namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// How stale a dataset is against its declared cadence — fresh, ageing, or
/// stale.
/// </summary>
public sealed record DataFreshness(string DatasetId, TimeSpan Age, TimeSpan Cadence) {
    /// <summary>Whether the dataset is past twice its cadence (and so stale).</summary>
    public bool IsStale => Age > Cadence + Cadence;

    /// <summary>A short verdict word for the operator.</summary>
    public string Verdict => IsStale ? "Stale" : Age > Cadence ? "Ageing" : "Fresh";
}
