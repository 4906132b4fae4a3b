namespace Ixrito.Workflows;

/// <summary>
/// Checks a workflow before it is saved or run (docs/workflows.md §7.1). Pure: it reads the
/// document, the registry, and — to resolve settings references — an
/// <see cref="IWorkflowReferenceResolver"/>. It never does I/O; a bad document
/// produces problems, not exceptions.
/// </summary>
/// <remarks>
/// Validation is deliberately separate from parsing. Saving an incomplete workflow is legal
/// (docs/workflows.md §7.2) — the editor saves what the admin has built and validates when they
/// ask. Only the blank file is refused outright.
/// </remarks>
public static class WorkflowValidator
{
    /// <summary>The branch of an approval step a true answer takes.</summary>
    public const string ApproveBranch = "approve";

    /// <summary>The branch of an approval step a false answer takes.</summary>
    public const string DenyBranch = "deny";

    /// <summary>
    /// Every problem with <paramref name="document"/>. When the document is blank, two steps share
    /// an id, or a connection names a missing step, the later structural checks are skipped — they
    /// would only report noise on top of the one real cause.
    /// </summary>
    public static IReadOnlyList<WorkflowProblem> Validate(WorkflowDocument document, IWorkflowReferenceResolver? references = null)
    {
        var problems = new List<WorkflowProblem>();
        if (document.Nodes.Count == 0)
        {
            // A blank document gets this one problem and nothing else, since every later check
            // would only restate it.
            problems.Add(new WorkflowProblem(WorkflowProblems.NoNodes, WorkflowSeverity.Error,
                "This workflow has no steps yet — right-click the canvas to add the first one."));
            return problems;
        }

        CheckIds(document, problems);
        CheckKinds(document, problems);
        CheckEdgeEndpoints(document, problems);
        // Stop here when ids collide or a connection points nowhere. The later checks look steps
        // up by id, so a duplicate or dangling id would only add knock-on problems. Unknown kinds,
        // bad ids and duplicate connection ids do not stop the later checks.
        if (problems.Any(p => p.Code is WorkflowProblems.EdgeEndpointMissing or WorkflowProblems.DuplicateNodeId))
        {
            return problems;
        }

        // When the start is missing this set is empty. The output check then also reports
        // NoOutput, the fan-out approval check sees no fan-outs, and no step is reported
        // unreachable.
        var reachable = CheckStartAndReachability(document, problems);
        CheckOutputs(document, reachable, problems);
        CheckConditions(document, problems);
        CheckApprovals(document, reachable, problems);
        CheckFanIn(document, problems);
        CheckNodeSettings(document, references, problems);
        CheckExpressions(document, problems);
        CheckCycles(document, problems);
        return problems;
    }

    /// <summary>How many problems would make the workflow unable to answer a question at all.</summary>
    public static int ErrorCount(IEnumerable<WorkflowProblem> problems)
        => problems.Count(p => p.Severity == WorkflowSeverity.Error);

    private static void CheckIds(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        // Reports once per shared id, not once per copy. Default string equality is ordinal, like
        // the id sets used later.
        foreach (var group in document.Nodes.GroupBy(n => n.Id).Where(g => g.Count() > 1))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.DuplicateNodeId, WorkflowSeverity.Error,
                $"More than one step is called '{group.Key}'. Step ids must be unique.", NodeId: group.Key));
        }

        // Runs over every node, so a bad id shared by two steps is reported twice.
        foreach (var node in document.Nodes.Where(n => !IsIdentifier(n.Id)))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.BadNodeId, WorkflowSeverity.Error,
                $"'{node.Id}' is not a valid step id — use letters, digits and underscores, starting with a letter. The id becomes the executor name in the run trace.",
                NodeId: node.Id));
        }

        foreach (var group in document.Edges.GroupBy(e => e.Id).Where(g => g.Count() > 1))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.DuplicateEdgeId, WorkflowSeverity.Error,
                $"More than one connection is called '{group.Key}'.", EdgeId: group.Key));
        }
    }

    private static void CheckKinds(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        foreach (var node in document.Nodes.Where(n => !WorkflowNodeKind.IsKnown(n.Kind)))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.UnknownKind, WorkflowSeverity.Error,
                $"'{node.Kind}' is not a step type this version knows. It may come from a newer build of Ixrito.",
                NodeId: node.Id));
        }
    }

    private static void CheckEdgeEndpoints(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        // Ordinal, so ids that differ only in case are different steps. A connection missing both
        // ends gets two problems.
        var ids = document.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var edge in document.Edges)
        {
            if (!ids.Contains(edge.From))
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.EdgeEndpointMissing, WorkflowSeverity.Error,
                    $"A connection starts at '{edge.From}', which is not a step in this workflow.", EdgeId: edge.Id));
            }

            if (!ids.Contains(edge.To))
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.EdgeEndpointMissing, WorkflowSeverity.Error,
                    $"A connection ends at '{edge.To}', which is not a step in this workflow.", EdgeId: edge.Id));
            }
        }
    }

    /// <summary>Returns every node reachable from the start along connections.</summary>
    private static HashSet<string> CheckStartAndReachability(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        // A start of only whitespace is treated as no start.
        if (string.IsNullOrWhiteSpace(document.Start) || document.Node(document.Start) is null)
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.StartMissing, WorkflowSeverity.Error,
                string.IsNullOrWhiteSpace(document.Start)
                    ? "No step is marked as the start."
                    : $"The start step '{document.Start}' is not in this workflow."));
            return reachable;
        }

        // A routing start is reported, but the walk below still runs, so reachability problems
        // appear at the same time.
        if (WorkflowNodeKind.IsRouting(document.Node(document.Start)!.Kind))
        {
            var start = document.Node(document.Start)!;
            problems.Add(new WorkflowProblem(WorkflowProblems.StartIsRouting, WorkflowSeverity.Error,
                $"'{start.Title ?? start.Id}' cannot be the first step — it only directs messages that reach it. Put a step that does something first.",
                NodeId: start.Id));
        }

        // Breadth-first walk. The start counts as reachable even when nothing leaves it.
        var queue = new Queue<string>([document.Start]);
        reachable.Add(document.Start);
        while (queue.Count > 0)
        {
            foreach (var edge in document.EdgesFrom(queue.Dequeue()))
            {
                // Add returns false for a step already seen, which keeps a loop from being queued
                // forever.
                if (reachable.Add(edge.To))
                {
                    queue.Enqueue(edge.To);
                }
            }
        }

        foreach (var node in document.Nodes.Where(n => !reachable.Contains(n.Id)))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.UnreachableNode, WorkflowSeverity.Error,
                $"'{Label(node)}' can never run — nothing connects it to the start.", NodeId: node.Id));
        }

        return reachable;
    }

    private static void CheckOutputs(WorkflowDocument document, HashSet<string> reachable, List<WorkflowProblem> problems)
    {
        var outputs = document.Nodes.Where(n => n.Kind == "output").ToList();
        // Output steps that cannot be reached do not count. A workflow with no output step at all
        // gets the same error.
        if (!outputs.Any(o => reachable.Contains(o.Id)))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.NoOutput, WorkflowSeverity.Error,
                "This workflow can never produce a result — add an Output step and connect it."));
        }

        // Checked on every output step, reachable or not.
        foreach (var output in outputs.Where(o => document.EdgesFrom(o.Id).Any()))
        {
            problems.Add(new WorkflowProblem(WorkflowProblems.OutputHasOutgoingEdges, WorkflowSeverity.Error,
                $"'{Label(output)}' is an Output step, so nothing can follow it.", NodeId: output.Id));
        }
    }

    private static void CheckConditions(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        foreach (var node in document.Nodes.Where(n => n.Kind == "condition"))
        {
            var outgoing = document.EdgesFrom(node.Id).ToList();
            // A connection with a blank when is the 'otherwise' branch.
            var defaults = outgoing.Where(e => string.IsNullOrWhiteSpace(e.When)).ToList();
            if (defaults.Count == 0)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ConditionDefaultMissing, WorkflowSeverity.Error,
                    $"'{Label(node)}' has no default branch. Every condition needs one 'otherwise' connection, so a message that matches no case cannot get stuck.",
                    NodeId: node.Id));
            }
            else if (defaults.Count > 1)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ConditionDefaultDuplicated, WorkflowSeverity.Error,
                    $"'{Label(node)}' has {defaults.Count} default branches. Only one connection may be the 'otherwise'.",
                    NodeId: node.Id));
            }

            // This warns when the only outgoing connection is the default. Example: one blank-when
            // connection warns, while three connections with one default do not. A condition with
            // no connections gets only ConditionDefaultMissing.
            if (outgoing.Count == 1 && defaults.Count == 1)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ConditionAlwaysDefault, WorkflowSeverity.Warning,
                    $"'{Label(node)}' only has its default branch, so it always goes the same way.", NodeId: node.Id));
            }
        }
    }

    private static void CheckApprovals(WorkflowDocument document, HashSet<string> reachable, List<WorkflowProblem> problems)
    {
        foreach (var node in document.Nodes.Where(n => n.Kind == "approval"))
        {
            var outgoing = document.EdgesFrom(node.Id).ToList();
            // Branch names match after trimming and ignoring case, so " Approve" counts as
            // approve. A connection with any other when counts as neither.
            var approves = outgoing.Count(e => IsBranch(e.When, ApproveBranch));
            var denies = outgoing.Count(e => IsBranch(e.When, DenyBranch));
            // Both checks can fire for one step. Example: no approve and two denies gives two
            // problems.
            if (approves == 0 || denies == 0)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ApprovalBranchesMissing, WorkflowSeverity.Error,
                    $"'{Label(node)}' needs both an approve and a deny connection. A denied step has to go somewhere.",
                    NodeId: node.Id));
            }

            if (approves > 1 || denies > 1)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ApprovalBranchDuplicated, WorkflowSeverity.Error,
                    $"'{Label(node)}' has more than one approve or deny connection.", NodeId: node.Id));
            }
        }

        // ADR 0014: approvals are asked one at a time, so two approval steps reachable from the
        // same fan-out would be asked one after the other while the admin assumed they were in
        // parallel. Refuse it.
        foreach (var fanOut in document.Nodes.Where(n => n.Kind == "fanOut" && reachable.Contains(n.Id)))
        {
            // Counts distinct approval steps anywhere downstream of the fan-out. Each one counts
            // once, however many paths lead to it.
            var approvals = Downstream(document, fanOut.Id)
                .Select(document.Node)
                .Count(n => n?.Kind == "approval");
            if (approvals > 1)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ApprovalsInParallel, WorkflowSeverity.Error,
                    $"'{Label(fanOut)}' can reach {approvals} approval steps at once. This version asks " +
                    "for one approval at a time — move all but one out of the parallel branches.",
                    NodeId: fanOut.Id));
            }
        }
    }

    private static void CheckFanIn(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        foreach (var node in document.Nodes.Where(n => n.Kind == "fanIn"))
        {
            var incoming = document.EdgesTo(node.Id).ToList();
            // Counts connections, not distinct source steps, and includes connections from
            // unreachable steps. Example: two connections from the same step give a count of 2.
            if (incoming.Count < 2)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.FanInTooFewSources, WorkflowSeverity.Error,
                    $"'{Label(node)}' waits for branches to merge but only {incoming.Count} connect to it.", NodeId: node.Id));
            }

            // A false predicate on any one source is indistinguishable from "still waiting", so the
            // merge would never release. Refuse it here, where the admin can fix it.
            foreach (var edge in incoming.Where(e => !string.IsNullOrWhiteSpace(e.When)))
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.ConditionalIntoFanIn, WorkflowSeverity.Error,
                    $"A conditional connection feeds '{Label(node)}'. A merge step waits for EVERY branch "
                    + "that connects to it, so if this condition is false the workflow stops there and "
                    + "produces nothing — without reporting an error. Route the condition before the "
                    + "branch splits, or connect this one unconditionally.",
                    NodeId: node.Id, EdgeId: edge.Id));
            }
        }
    }

    private static void CheckNodeSettings(WorkflowDocument document, IWorkflowReferenceResolver? references, List<WorkflowProblem> problems)
    {
        foreach (var node in document.Nodes)
        {
            // Kinds not listed here have no required settings. Unknown kinds were already reported
            // by CheckKinds and fall through.
            switch (node.Kind)
            {
                case "agent":
                    var agentId = Text(node, "agentId");
                    if (string.IsNullOrWhiteSpace(agentId))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.AgentNotChosen, WorkflowSeverity.Error,
                            $"'{Label(node)}' has no agent chosen.", node.Id));
                    }
                    else if (references is not null && !references.AgentExists(agentId))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.AgentUnknown, WorkflowSeverity.Error,
                            $"'{Label(node)}' uses an agent that no longer exists.", node.Id));
                    }
                    break;

                case "tool":
                    var tool = Text(node, "tool");
                    if (string.IsNullOrWhiteSpace(tool))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.ToolNotChosen, WorkflowSeverity.Error,
                            $"'{Label(node)}' has no tool chosen.", node.Id));
                    }
                    else if (references is not null && !references.ToolMounts(tool))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.ToolNotMountable, WorkflowSeverity.Error,
                            $"'{Label(node)}' uses '{tool}', which your settings do not enable.", node.Id));
                    }
                    break;

                case "setVariable":
                    if (string.IsNullOrWhiteSpace(Text(node, "name")))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.VariableNameMissing, WorkflowSeverity.Error,
                            $"'{Label(node)}' has no variable name.", node.Id));
                    }
                    break;

                case "subWorkflow":
                    var workflowId = Text(node, "workflowId");
                    if (string.IsNullOrWhiteSpace(workflowId))
                    {
                        problems.Add(new WorkflowProblem(WorkflowProblems.SubWorkflowNotChosen, WorkflowSeverity.Error,
                            $"'{Label(node)}' has no workflow chosen.", node.Id));
                    }
                    else if (references is not null && !references.WorkflowExists(workflowId))
                    {
                        // The vanished-workflow case shares WF021 with the unchosen case, as that
                        // code's description covers both.
                        problems.Add(new WorkflowProblem(WorkflowProblems.SubWorkflowNotChosen, WorkflowSeverity.Error,
                            $"'{Label(node)}' uses a workflow that no longer exists.", node.Id));
                    }
                    break;
            }
        }
    }

    private static void CheckExpressions(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        // The scope is built once, so every expression is checked against the same inputs and
        // variables of this document.
        var scope = WorkflowScope.ForDocument(document);
        foreach (var edge in document.Edges)
        {
            // A blank when is a condition's default. An approval connection's when holds a branch
            // name that CheckApprovals checks, not an expression.
            if (string.IsNullOrWhiteSpace(edge.When) || document.Node(edge.From)?.Kind == "approval")
            {
                continue;
            }

            var result = WorkflowExpression.Check(edge.When, scope);
            if (!result.Ok)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.BadExpression, WorkflowSeverity.Error,
                    $"The condition on this connection is not valid: {result.Error}", EdgeId: edge.Id));
            }
        }

        foreach (var node in document.Nodes.Where(n => n.Kind == "setVariable"))
        {
            var value = Text(node, "value");
            // Only values the expression syntax marks as expressions are compiled. Other values
            // are not checked.
            if (!WorkflowExpression.IsExpression(value))
            {
                continue;
            }

            var result = WorkflowExpression.Check(value, scope);
            if (!result.Ok)
            {
                problems.Add(new WorkflowProblem(WorkflowProblems.BadExpression, WorkflowSeverity.Error,
                    $"'{Label(node)}' has an invalid value: {result.Error}", node.Id));
            }
        }
    }

    /// <summary>
    /// A cycle is not an error — a bounded loop with exit conditions is a legitimate workflow, and
    /// the engine caps iterations (docs/workflows.md §6). It is reported as a warning so a truly
    /// infinite loop is at least visible before anyone hits the cap.
    /// </summary>
    private static void CheckCycles(WorkflowDocument document, List<WorkflowProblem> problems)
    {
        // A missing entry means not yet visited. 0 is never stored, so any entry means the node
        // was already entered. An edge to a node still marked 1 is a back edge, and a back edge
        // closes a loop.
        var state = new Dictionary<string, int>(StringComparer.Ordinal);   // 1 = in progress, 2 = done
        var reported = new HashSet<string>(StringComparer.Ordinal);

        void Walk(string id)
        {
            if (state.TryGetValue(id, out var s) && s != 0)
            {
                return;
            }

            state[id] = 1;
            foreach (var edge in document.EdgesFrom(id))
            {
                if (state.TryGetValue(edge.To, out var target) && target == 1)
                {
                    // Each loop is reported once, at the node the back edge returns to, not at
                    // every node in it. Example: a → b → c → a, walked from a, warns on a only.
                    if (reported.Add(edge.To))
                    {
                        var node = document.Node(edge.To);
                        problems.Add(new WorkflowProblem(WorkflowProblems.CycleWarning, WorkflowSeverity.Warning,
                            $"'{(node is null ? edge.To : Label(node))}' is part of a loop. That is allowed, but check something eventually routes out of it — a loop that never exits runs until the step limit stops it.",
                            NodeId: edge.To, EdgeId: edge.Id));
                    }
                }
                else
                {
                    // A node already marked 2 returns at once. Two paths meeting at the same step
                    // therefore count as a join, not a loop.
                    Walk(edge.To);
                }
            }

            state[id] = 2;
        }

        // Walking from every node, not only the start, also finds loops among unreachable steps.
        foreach (var node in document.Nodes)
        {
            Walk(node.Id);
        }
    }

    private static HashSet<string> Downstream(WorkflowDocument document, string from)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>([from]);
        while (queue.Count > 0)
        {
            foreach (var edge in document.EdgesFrom(queue.Dequeue()))
            {
                if (found.Add(edge.To))
                {
                    queue.Enqueue(edge.To);
                }
            }
        }

        // The starting node is dropped, so a loop back to it is not counted as downstream of
        // itself.
        found.Remove(from);
        return found;
    }

    /// <summary>
    /// Used only for approval connections, where when holds a branch name rather than an
    /// expression.
    /// </summary>
    private static bool IsBranch(string? when, string branch)
        => string.Equals(when?.Trim(), branch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a JSON string counts. An absent property, or one holding a number, object or null,
    /// gives null and reads as not set.
    /// </summary>
    private static string? Text(WorkflowNode node, string property)
        => node.Properties.TryGetValue(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>What a problem calls a step — the admin's name for it, else its type's title or its id.</summary>
    private static string Label(WorkflowNode node)
        => !string.IsNullOrWhiteSpace(node.Title) ? node.Title
            : WorkflowNodeKind.Find(node.Kind)?.DefaultTitle ?? node.Id;

    /// <summary>Matches the engine's rule for executor ids — letter or underscore first.</summary>
    private static bool IsIdentifier(string id)
        => id.Length > 0
           && (char.IsLetter(id[0]) || id[0] == '_')
           && id.All(c => char.IsLetterOrDigit(c) || c == '_');
}

/// <summary>
/// Whether a value a settings property names still exists (docs/workflows.md §7.1, reference
/// validation). The tool layer supplies the real implementation; tests supply a stub. Without one
/// these checks are skipped — a standalone document cannot know whether an agent id is real.
/// </summary>
public interface IWorkflowReferenceResolver
{
    /// <summary>Whether <c>kind = "agent"</c> with this id names an agent that exists (built-in or custom).</summary>
    bool AgentExists(string agentId);

    /// <summary>Whether <c>kind = "tool"</c> names a tool the settings currently mount.</summary>
    bool ToolMounts(string toolName);

    /// <summary>Whether <c>kind = "subWorkflow"</c> names an enabled workflow that exists.</summary>
    bool WorkflowExists(string workflowId);
}

/// <summary>Problem codes — stable, so the editor can point at the exact node or edge each one names.</summary>
public static class WorkflowProblems
{
    /// <summary>The document contains no steps at all: the blank file, refused on open.</summary>
    public const string NoNodes = "WF001";

    /// <summary>The file's <c>start</c> is empty or names a step that is not there.</summary>
    public const string StartMissing = "WF002";

    /// <summary>Two steps share one id.</summary>
    public const string DuplicateNodeId = "WF003";

    /// <summary>A step id cannot double as an executor name in the run trace.</summary>
    public const string BadNodeId = "WF004";

    /// <summary>The step's <c>kind</c> is not one this version knows.</summary>
    public const string UnknownKind = "WF005";

    /// <summary>A connection names a step that is not in the document.</summary>
    public const string EdgeEndpointMissing = "WF006";

    /// <summary>Two connections share one id.</summary>
    public const string DuplicateEdgeId = "WF007";

    /// <summary>The step can never run because nothing connects it to the start.</summary>
    public const string UnreachableNode = "WF008";

    /// <summary>No output step is reachable, so the workflow can never answer.</summary>
    public const string NoOutput = "WF009";

    /// <summary>An output step has connections leaving it.</summary>
    public const string OutputHasOutgoingEdges = "WF010";

    /// <summary>A <c>when</c> or <c>value</c> is not a valid expression over the inputs and variables present.</summary>
    public const string BadExpression = "WF011";

    /// <summary>A condition has no default branch at all.</summary>
    public const string ConditionDefaultMissing = "WF012";

    /// <summary>A condition has more than one default branch.</summary>
    public const string ConditionDefaultDuplicated = "WF013";

    /// <summary>A merge step connects to one branch or none — it would wait for something that is not coming.</summary>
    public const string FanInTooFewSources = "WF014";

    /// <summary>An edge into a merge step is conditional; the merge stalls on a false predicate, with no error.</summary>
    public const string ConditionalIntoFanIn = "WF015";

    /// <summary>An agent step has no agent chosen.</summary>
    public const string AgentNotChosen = "WF016";

    /// <summary>An agent step names an agent that does not exist.</summary>
    public const string AgentUnknown = "WF017";

    /// <summary>A tool step has no tool chosen.</summary>
    public const string ToolNotChosen = "WF018";

    /// <summary>A tool step names a tool the settings do not mount.</summary>
    public const string ToolNotMountable = "WF019";

    /// <summary>A set-variable step has no name to write to.</summary>
    public const string VariableNameMissing = "WF020";

    /// <summary>A sub-workflow step has no workflow chosen, or chooses one that is gone.</summary>
    public const string SubWorkflowNotChosen = "WF021";

    /// <summary>A sub-workflow step calls itself.</summary>
    public const string SubWorkflowSelfReference = "WF022";

    /// <summary>An approval step is missing its approve or deny connection.</summary>
    public const string ApprovalBranchesMissing = "WF023";

    /// <summary>An approval step has more than one approve or deny connection.</summary>
    public const string ApprovalBranchDuplicated = "WF024";

    /// <summary>A fan-out step can reach more than one approval step, but this version asks one at a time (ADR 0014).</summary>
    public const string ApprovalsInParallel = "WF025";

    /// <summary>The start step only directs messages, with nothing to direct yet.</summary>
    public const string StartIsRouting = "WF026";

    /// <summary>The workflow contains a loop — allowed, but check it always exits.</summary>
    public const string CycleWarning = "WF050";

    /// <summary>A condition has only its default branch, so the condition decides nothing.</summary>
    public const string ConditionAlwaysDefault = "WF051";
}
