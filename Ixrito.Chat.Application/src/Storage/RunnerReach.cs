namespace Ixrito.Chat.Storage;

/// <summary>
/// Decides whether a <see cref="RunnerData"/> can work on a given folder. Pure, so the rule is tested
/// without a reporter, a store or a process — exactly how <see cref="MessageMatch"/> is done.
/// </summary>
/// <remarks>
/// <para>
/// This is the question ADR-0012 is about: before, the paths a runner could see were a fixed
/// <c>HOME</c> probe list; now they are the org's real folders, and the runner must be able to reach
/// at least one of them.
/// </para>
/// <para>
/// <b>Reachability is a path, not an index.</b> Location is the one thing knowable without the
/// runner already running, so "reaches the same place" is compared after
/// <see cref="Path.GetFullPath(string)"/> with trailing separators dropped — nothing else rewrites
/// the comparison. In particular no path case is folded: on a case-sensitive POSIX filesystem the
/// same place has one spelling and two different places differ only by case. (The on-disk index is
/// whatever the runner reported, normalised to lower case, and is used only for ordering
/// "where did this get installed" — never for this decision.)
/// </para>
/// <para>
/// <b>Fail before the process does.</b> A runner that can reach nothing the agent needs is not
/// allowed to start: starting it would burn context and budget and leave an <c>InstallationHelp</c>
/// section to read afterwards, which is exactly what engine-is-not-installed did before
/// <see cref="FolderResolver"/>. The refusal is written once, here.
/// </para>
/// </remarks>
public static class RunnerReach
{
    /// <summary>True when <paramref name="root"/> is <paramref name="path"/> or an ancestor of it.</summary>
    public static bool Contains(string root, string path)
    {
        // Both sides go through the same full-path normalisation, so relative spellings and
        // trailing separators compare equal; case is never folded.
        var normalised = Normalize(root);
        var normalisedPath = Normalize(path);
        // A blank root or path never matches anything, not even another blank.
        return normalised is not null && normalisedPath is not null &&
               (normalisedPath == normalised ||
                normalisedPath.StartsWith(
                    Path.EndsInDirectorySeparator(normalised) ? normalised : normalised + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Trimming the trailing separator after GetFullPath makes "/srv/app/" and "/srv/app" one key.
    /// </summary>
    private static string? Normalize(string path)
        => string.IsNullOrWhiteSpace(path)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    /// <summary>True when <paramref name="health"/> reports that it can reach <paramref name="path"/>.</summary>
    /// <remarks>
    /// A runner that has reported nothing — reachable-roots may have been empty because the report
    /// is old or the runner pre-dates it — is <i>unknown</i>, and <see cref="Refusal"/> lets an unknown
    /// runner reach anything: only a known negative stops an agent from starting. This is what keeps the
    /// migration from the HOME probe list from turning every existing runner red.
    /// </remarks>
    public static bool CanSee(RunnerHealth health, string path)
        => health.ReachableRoots.Any(root => Contains(root, path));

    /// <summary>
    /// The specific sentence half the UI must be able to say, or null when the runner can do the
    /// work.
    /// </summary>
    public static string? Refusal(RunnerData runner, RunnerHealth health,
        IEnumerable<FolderNeed> needs)
    {
        // An offline runner, or one with no reported roots, is unknown rather than refused, so
        // only a known negative blocks a start.
        if (health.Status == RunnerStatus.Offline || health.ReachableRoots.Count == 0)
        {
            return null;
        }

        // Only the first unreachable need is named: the refusal is one sentence, not a list, and
        // needs are checked in the order given.
        FolderNeed? missing = needs.FirstOrDefault(need => !CanSee(health, need.Path));
        // Null means "can run"; with no needs at all there is nothing to miss, so this is also
        // null.
        return missing is null
            ? null
            : $"{runner.DisplayName} cannot run this agent: it has no path to {missing.Path}, " +
              $"which {missing.ProjectName} is linked to.";
    }

    /// <summary>
    /// The runs that were mid-work on a runner that has since gone away. Pure, so reconciliation —
    /// which scans runs, which is IO — and this decision are tested separately. "Away" means "not
    /// reporting": the runner's connection is a foreground process, and a run with no runner behind
    /// it is a dead control surface (the pause button does nothing) rather than work in progress.
    /// </summary>
    public static IReadOnlyList<AgentRunData> Abandoned(IEnumerable<AgentRunData> runs,
        DateTime nowUtc, TimeSpan silence)
        => runs.Where(run => run.IsRunning && run.RunnerId is not null && nowUtc - run.UpdatedUtc > silence)
               .ToList();
}
