namespace Ixrito.Application;

/// <summary>The outcome of bringing one seed module up, whether it ran or was already in place. <see cref="Report"/> non-null means the step chain
/// ran and <see cref="Steps"/> carries each step's outcome; null means the step chain was skipped and <see cref="AlreadySeeded"/>, when present, says
/// when it last ran. <see cref="Recorded"/> names whether a run record landed; <see cref="Unmarked"/> carries the summary of a swallowed recording
/// fault, null when nothing was swallowed.</summary>
public sealed record ModuleSeed(string Module, SeedReport? Report, InstallMark? AlreadySeeded, bool Recorded = false, string? Unmarked = null)
{
    /// <summary>True when the step chain did not run, that is when <see cref="Report"/> is null.</summary>
    public bool Skipped => Report is null;

    /// <summary>The steps that ran in order on the fresh-run path. Empty when the step chain did not run.</summary>
    public IReadOnlyList<StepOutcome> Steps { get; init; } = [];

    /// <summary>A one-line rendering: the module name, then the report counts and the steps that ran when the step chain ran, or the prior
    /// <see cref="InstallMark.SeededAt"/> date when it was skipped.</summary>
    public override string ToString()
    {
        // A skipped module returns here, so its Unmarked summary is never rendered, even when one
        // is set.
        if (Skipped)
        {
            var prior = AlreadySeeded;
            // A missing mark still reads as already seeded, just without a date. The format keeps
            // only the day, so two runs on the same day render alike.
            return prior is null ? $"{Module}: already seeded" : $"{Module}: already seeded {prior.SeededAt:yyyy-MM-dd}";
        }

        // Attach the names of the steps that ran; without any, only the report is rendered.
        var nonEmpty = Steps.Where(s => s.Ran).Select(s => s.Step).ToList();
        var head = nonEmpty.Count > 0 ? $"{Module}: {Report} [{string.Join(", ", nonEmpty)}]" : $"{Module}: {Report}";
        // Unmarked is non-null only when a recording fault was swallowed, so a clean run adds no
        // suffix.
        return Unmarked is null ? head : head + " (unmarked: " + Unmarked + ")";
    }
}
