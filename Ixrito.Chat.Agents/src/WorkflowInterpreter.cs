using Microsoft.Agents.AI.Workflows;
using Ixrito.Workflows;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Turns a validated <see cref="WorkflowDocument"/> into a Workflows
/// <see cref="Workflow"/>.
/// </summary>
/// <remarks>
/// <para>
/// Lives in the host, not in <c>Ixrito.Workflows</c>: it must reach for the
/// caller's model, trace, tools and approval port, which the module is not
/// allowed to know exist.
/// </para>
/// </remarks>
public static class WorkflowInterpreter
{
	public static Workflow Build(WorkflowDocument document, WorkflowBuildContext context, WorkflowRegistry? registry = null, IWorkflowReferenceResolver? references = null)
	{
		// Refuse a document the validator has an opinion about rather than build
		// something half-right: a workflow that runs is a promise that it means
		// what it says.
		IReadOnlyList<WorkflowProblem> problems = WorkflowValidator.Validate(document, references);
		// Only errors block the build; warnings from the validator pass through and the document
		// is built as written.
		if (WorkflowValidator.ErrorCount(problems) > 0)
		{
			// Only the first error's message is quoted, with the total count appended, so one
			// exception names one thing to fix.
			WorkflowProblem first = problems.First(p => p.Severity == WorkflowSeverity.Error);
			throw new WorkflowBuildException($"This workflow cannot run yet: {first.Message} " +
				$"({WorkflowValidator.ErrorCount(problems)} problem(s) to fix.)");
		}

		// A null registry falls back to the default, so callers that pass nothing still get every
		// standard node kind bound.
		registry ??= WorkflowRegistry.Default;
		Dictionary<string, ExecutorBinding> bindings = Bind(document, context, registry);

		// The entry binding must exist before the builder is made, so binding runs first; the
		// three wiring passes only add edges and their order does not change the graph's meaning.
		WorkflowBuilder builder = new WorkflowBuilder(Entry(document, bindings))
			.WithName(document.Name)
			.WithDescription(document.Description);

		WireApprovals(document, bindings, builder);
		WireFanIns(document, bindings, builder);
		WireEdges(document, bindings, builder);

		// Every output step becomes an output source; a document with none yields an empty array
		// here.
		ExecutorBinding[] outputs = document.Nodes
			.Where(n => n.Kind == "output")
			.Select(n => bindings[n.Id])
			.ToArray();
		builder.WithOutputFrom(outputs);

		// Anything the framework throws at this point is wrapped, keeping the inner exception as
		// the cause.
		try
		{
			return builder.Build();
		}
		catch (Exception error)
		{
			throw new WorkflowBuildException("internal: the interpreter produced a graph the framework refused. " +
				"This is a Workflows bug, not a problem with your document.", error);
		}
	}

	// --- Binding --------------------------------------------------------------

	private static Dictionary<string, ExecutorBinding> Bind(WorkflowDocument document, WorkflowBuildContext context, WorkflowRegistry registry)
	{
		Dictionary<string, ExecutorBinding> bindings = new(StringComparer.Ordinal);
		// Routing steps (fan-out, fan-in excluded, condition) get no executor of their own; edges
		// through them are expanded in WireEdges.
		foreach (WorkflowNode node in document.Nodes.Where(n => !WorkflowNodeKind.IsRouting(n.Kind)))
		{
			IReadOnlyList<ExecutorBinding> made = registry.Create(node, context, document);
			// The first binding the registry returns stands for the step itself, which for an
			// approval is its ask.
			bindings[node.Id] = made[0];
			if (node.Kind == "approval")
			{
				// The three ids an approval step owns. Incoming edges target the
				// ask, the pause edge from the ask targets the port, and the
				// resume edge from the port targets the message that came back.
				bindings[WorkflowExecutorIds.Ask(node.Id)] = made[0];
				// The port key carries a "#port" suffix, and WireApprovals looks it up as node.Id
				// + "#port", so both sides must keep building the key the same way.
				bindings[WorkflowExecutorIds.Port(node.Id) + "#port"] = made[1];
				bindings[WorkflowExecutorIds.Resume(node.Id)] = made[2];
			}
		}
		return bindings;
	}

	private static ExecutorBinding Entry(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings)
	{
		// A runnable start step is used directly; only a routing start falls through to its
		// targets.
		if (bindings.TryGetValue(document.Start, out ExecutorBinding? starting))
		{
			return starting;
		}

		// A start step that routes expands to its targets at build time, so the
		// document starts wherever its first route points.
		string target = Targets(document, document.Start).FirstOrDefault()
			?? throw new WorkflowBuildException($"internal: the start step '{document.Start}' routes nowhere that can run.");
		return bindings.TryGetValue(target, out ExecutorBinding? behind)
			? behind
			: throw new WorkflowBuildException($"internal: no executor for start target '{target}'.");
	}

	// --- Routing --------------------------------------------------------------

	/// <summary>
	/// An approval step splits into an ask and a resume at build time, so the
	/// graph gets the pause edge between them — the edge the framework reads as
	/// "stop here". Every edge that used to touch the step now touches one of
	/// them: incoming edges reach the ask, outgoing ones leave the resume.
	/// </summary>
	private static void WireApprovals(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, WorkflowBuilder builder)
	{
		foreach (WorkflowNode node in document.Nodes.Where(n => n.Kind == "approval"))
		{
			// The ask-to-port edge is the pause and the port-to-resume edge carries the answer
			// back; together they replace the single approval step.
			builder.AddEdge(bindings[WorkflowExecutorIds.Ask(node.Id)], bindings[node.Id + "#port"]);
			builder.AddEdge(bindings[node.Id + "#port"], bindings[WorkflowExecutorIds.Resume(node.Id)]);
		}
	}

	private static void WireFanIns(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, WorkflowBuilder builder)
	{
		// A fan-in waits for every step with an edge into it; an approval step
		// contributes through its resume. WireEdges leaves these edges alone.
		foreach (WorkflowNode node in document.Nodes.Where(n => n.Kind == "fanIn"))
		{
			// Sources are resolved through Source so an approval contributes from its resume,
			// matching where WireEdges sends its other outgoing edges.
			ExecutorBinding[] sources = document.EdgesTo(node.Id)
				.Select(e => Source(document, bindings, e.From))
				.ToArray();
			builder.AddFanInBarrierEdge(sources, bindings[node.Id]);
		}
	}

	/// <summary>
	/// Every edge that is not an approval resume or a fan-in's contribution:
	/// from a runnable step to a step, through a fan-out to all of its targets,
	/// or into a condition's switch, straight or behind a predicate.
	/// </summary>
	private static void WireEdges(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, WorkflowBuilder builder)
	{
		HashSet<string> switched = new(StringComparer.Ordinal);

		foreach (WorkflowNode node in document.Nodes.Where(n => !WorkflowNodeKind.IsRouting(n.Kind)))
		{
			// Outgoing edges of an approval leave from its resume, never from the ask, so nothing
			// downstream runs before the answer comes back.
			string out_ = node.Kind == "approval" ? WorkflowExecutorIds.Resume(node.Id) : node.Id;
			ExecutorBinding source = bindings[out_];

			foreach (WorkflowEdge edge in document.EdgesFrom(node.Id))
			{
				WorkflowNode target = document.Node(edge.To);
				switch (target.Kind)
				{
					case "fanOut":
					{
						// A fan-out sends the message on to each of its targets;
						// a predicate on the edge into it decides for all of them
						// at once.
						ExecutorBinding[] many = Targets(document, target.Id).Select(t => bindings[t]).ToArray();
						// A blank or whitespace-only predicate counts as no predicate at all.
						if (string.IsNullOrWhiteSpace(edge.When))
						{
							builder.AddFanOutEdge(source, many);
						}
						else
						{
							Func<WorkflowMessage, bool> branch = Predicate(edge.When!, document);
							// When the predicate fails, an empty index list sends the message to
							// none of the targets; when it holds, all count targets receive it.
							builder.AddFanOutEdge<WorkflowMessage>(source, many, (message, count) => branch(message) ? Enumerable.Range(0, count) : []);
						}
						break;
					}
					case "condition":
						// The switch is built from the condition's own outgoing edges, and each
						// source gets its own switch into the condition.
						if (!switched.Add(out_ + "\n" + target.Id + "\n" + edge.When?.Trim()))
						{
							// Several edges may name one condition and its cases
							// are the same either way — but only once.
							break;
						}
						AddSwitch(document, bindings, builder, source, target, edge.When);
						break;
					case "fanIn":
						// Fan-in edges were already added as a barrier in WireFanIns; adding them
						// again here would wire each source twice.
						break;
					default:
						if (string.IsNullOrWhiteSpace(edge.When))
						{
							builder.AddEdge(source, bindings[edge.To]);
						}
						else
						{
							// The predicate text doubles as the edge label.
							builder.AddEdge<WorkflowMessage>(source, bindings[edge.To], Predicate(edge.When!, document), edge.When, false);
						}
						break;
				}
			}
		}
	}

	/// <summary>
	/// A condition step is a switch. Each outgoing edge with a predicate is one
	/// case; the first edge without one is the default, taken only when nothing
	/// else applies. Evaluating the predicate against a message that is not one
	/// of ours — an answer to an unrelated approval pause — is safe: see
	/// <see cref="Predicate"/>.
	/// </summary>
	private static void AddSwitch(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, WorkflowBuilder builder, ExecutorBinding source, WorkflowNode condition, string? when)
	{
		// A predicate on the edge into the condition guards every case, the default included.
		Func<WorkflowMessage, bool>? gate = string.IsNullOrWhiteSpace(when) ? null : Predicate(when, document);
		List<WorkflowEdge> cases = document.EdgesFrom(condition.Id).ToList();
		builder.AddSwitch(source, branch =>
		{
			foreach (WorkflowEdge edge in cases.Where(c => !string.IsNullOrWhiteSpace(c.When)))
			{
				Func<WorkflowMessage, bool> test = Predicate(edge.When!, document);
				branch.AddCase<WorkflowMessage>(gate is null ? test : m => gate(m) && test(m), [Resolve(document, bindings, edge.To)]);
			}

			// First throws if no edge out of the condition lacks a predicate, so a condition needs
			// at least one unconditioned edge to serve as default.
			WorkflowEdge fallback = cases.First(c => string.IsNullOrWhiteSpace(c.When));
			ExecutorBinding[] otherwise = [Resolve(document, bindings, fallback.To)];
			if (gate is null)
			{
				branch.WithDefault(otherwise);
			}
			else
			{
				branch.AddCase<WorkflowMessage>(gate, otherwise);
			}
		});
	}

	// --- Helpers --------------------------------------------------------------

	private static Func<WorkflowMessage, bool> Predicate(string when, WorkflowDocument document)
	{
		// 'approve' and 'deny' name what the human said back at an approval
		// step; a missing message or a missing answer matches neither. Any
		// other text is an expression over the message's variables.
		HashSet<string> inputNames = document.Inputs
			.Select(i => i.Name)
			.Where(n => !string.IsNullOrWhiteSpace(n))
			.ToHashSet(StringComparer.Ordinal);

		// Matching on the trimmed, lowercased text makes " Approve" and "DENY" the answer keywords
		// too; other text is evaluated as written.
		string? expression = when?.Trim().ToLowerInvariant();
		return expression switch
		{
			"approve" => m => m?.Approved == true,
			"deny" => m => m?.Approved == false,
			_ => m => WorkflowExpression.EvaluateBool(when, m?.Vars ?? new Dictionary<string, string>(), inputNames),
		};
	}

	private static ExecutorBinding Source(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, string nodeId)
		=> document.Node(nodeId)?.Kind == "approval" ? bindings[WorkflowExecutorIds.Resume(nodeId)] : bindings[nodeId];

	/// <summary>
	/// Resolves an edge's target to the executor a route can actually send to.
	/// A <c>switch</c> branch must point at something that runs, so a case that
	/// routes — <c>condition → ask → hold</c>, say — is followed through to its
	/// first runnable step. Chains of routing steps are not supported and name
	/// the step they came from.
	/// </summary>
	private static ExecutorBinding Resolve(WorkflowDocument document, Dictionary<string, ExecutorBinding> bindings, string nodeId)
	{
		if (bindings.TryGetValue(nodeId, out ExecutorBinding? binding))
		{
			return binding;
		}

		// Only the first route out of a routing step is followed, and only one level deep.
		string target = Targets(document, nodeId).FirstOrDefault()
			?? throw new WorkflowBuildException($"internal: '{nodeId}' routes nowhere that can run.");
		return bindings.TryGetValue(target, out ExecutorBinding? behind)
			? behind
			: throw new WorkflowBuildException($"internal: '{nodeId}' routes to '{target}', which is also routing. " +
				$"Chained routing steps are not supported in this version.");
	}

	private static IEnumerable<string> Targets(WorkflowDocument document, string nodeId)
		=> document.EdgesFrom(nodeId).Select(e => e.To);
}
