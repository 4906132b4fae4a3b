namespace Ixrito.Monitor.Application;

// A fault as the Faults page shows it: the stored group plus the two triage
// stamps folded in. Keeping the fold here is what lets the Domain's FaultGroup
// stay a pure recording — "acknowledged" is a workflow state, not part of how
// many times a fault has happened in code.
public sealed record FaultGroup(
    string Fingerprint,
    FaultOrigin Origin,
    FaultLevel Level,
    string Type,
    string Message,
    int Count,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen
)
{
    public bool Acknowledged { get; init; }
    public bool Resolved { get; init; }
    /// <summary>
    /// Null when no stamp is recorded. It is set independently of the Acknowledged flag.
    /// </summary>
    public FaultStamp? Acknowledgement { get; init; }
    public FaultStamp? Resolution { get; init; }
}

// Who and when — the two halves of one triage action.
public sealed record FaultStamp(DateTimeOffset At, string By);

// How many faults sit at each severity.
public sealed record LevelCounts(int Critical, int Error, int Warning)
{
    /// <summary>
    /// Sum of the three tallies, e.g. (2, 1, 4) gives 7. Plus counts any level other than Critical
    /// or Error as Warning, so every fold lands in this total.
    /// </summary>
    public int Total => Critical + Error + Warning;

    // The worst level present, or none — what a count colours its tile by.
    public FaultLevel? Worst =>
        Critical > 0 ? FaultLevel.Critical :
        Error > 0 ? FaultLevel.Error :
        Warning > 0 ? FaultLevel.Warning :
        null;

    /// <summary>
    /// One shared instance is the starting point for every fold. Plus returns a new copy through
    /// with, so Zero itself always stays (0, 0, 0).
    /// </summary>
    public static LevelCounts Zero { get; } = new(0, 0, 0);

    // One fault more at this level. For folding a population into counts.
    public LevelCounts Plus(FaultLevel level) => level switch
    {
        FaultLevel.Critical => this with { Critical = Critical + 1 },
        FaultLevel.Error => this with { Error = Error + 1 },
        _ => this with { Warning = Warning + 1 },
    };
}

// One application's share of what is open.
public sealed record AppFaultCounts(string App, LevelCounts Open);

// One calendar day's new faults.
public sealed record DayFaultCounts(DateOnly Day, LevelCounts New);

// Everything the Faults page's orientation strip reports.
public sealed record FaultCounts(
    LevelCounts Open,
    int NewSince,
    int ArrivingSince,
    int AwaitingAcknowledgement,
    IReadOnlyList<AppFaultCounts> ByApp,
    IReadOnlyList<DayFaultCounts> NewByDay
)
{
    /// <summary>
    /// Empty lists rather than null, so ByApp and NewByDay can be enumerated before any fault is
    /// counted.
    /// </summary>
    public static FaultCounts Empty { get; } = new(
        LevelCounts.Zero, 0, 0, 0,
        Array.Empty<AppFaultCounts>(), Array.Empty<DayFaultCounts>());
}
