using Ixrito.Chat.Storage;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

/// <summary>
/// The chat agent's skills, wrapped so file-skill tools narrate status into the stream.
///
/// This does NOT subclass <see cref="AgentSkillsProvider"/>. Skill tools are delivered through
/// <see cref="AIContext.Tools"/>, and a <c>CompositeAIContextProvider</c> over this type
/// collects those tools first and only THEN passes the result through — so anything
/// overridden on the subclass saw a tool-less context and could never touch the schemas when
/// it mattered. Wrapping is the only ordering that actually works: by the time
/// <see cref="ProvideAIContextAsync"/> sees anything, the tools have been added.
/// </summary>
public sealed class ChatSkillsProvider : AIContextProvider, IDisposable
{
    public const string SkillsPrompt = """
        You have skills: packaged instructions for specific jobs.

        <available_skills>
        {skills}
        </available_skills>

        When a task matches a skill's description:
        - Call `load_skill` to read its instructions, then follow them.
        - Call `read_skill_resource` for any resource the instructions name, using the name
          exactly as listed.
        Load only what the task needs, when it needs it. Skills you have not loaded are only
        names and descriptions — do not guess at their contents.
        """;

    private readonly AgentSkillsProvider _inner;
    private readonly Func<AIFunction, AIFunction> _narrate;

    /// <summary>
    /// Private so the only way to build one is Create, which applies the skill filtering and
    /// options.
    /// </summary>
    private ChatSkillsProvider(AgentSkillsProvider inner, Func<AIFunction, AIFunction> narrate) : base()
    {
        _inner = inner;
        _narrate = narrate;
    }

    public static ChatSkillsProvider Create(
        IReadOnlyList<string> projectRoots,
        string globalRoot,
        IReadOnlyCollection<string> enabledFileSkills,
        IReadOnlyCollection<string> mountedTools,
        Func<AIFunction, AIFunction> narrate)
    {
        // Built-ins are filtered by mounted tools first, so a gated skill is left out and also
        // missing from builtInNames below.
        var builtIn = BuiltInSkills.All.Where(skill => BuiltInSkills.AppliesTo(skill, mountedTools)).ToList();
        // Case-insensitive so a file skill differing only in case from a built-in is still treated
        // as the built-in.
        var builtInNames = builtIn.Select(s => s.Frontmatter.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var sources = new List<AgentSkillsSource>
        {
            new AgentInMemorySkillsSource(builtIn),
        };
        // File sources are added only when roots exist; the in-memory built-ins always come first.
        if (projectRoots.Count > 0)
            sources.Add(new AgentFileSkillsSource(projectRoots));
        if (!string.IsNullOrWhiteSpace(globalRoot))
            sources.Add(new AgentFileSkillsSource([globalRoot]));

        var source = new FilteringAgentSkillsSource(
            new DeduplicatingAgentSkillsSource(new AggregatingAgentSkillsSource(sources)),
            // Built-ins always load; file skills must be explicitly enabled.
            (skill, _) => builtInNames.Contains(skill.Frontmatter.Name) || enabledFileSkills.Contains(skill.Frontmatter.Name));

        // Script execution is policy here, not a knob: local file-skill scripts are disabled,
        // and neither load_skill nor read_skill_resource prompts for approval.
        var options = new AgentSkillsProviderOptions
        {
            DisableLoadSkillApproval = true,
            DisableReadSkillResourceApproval = true,
            SkillsInstructionPrompt = SkillsPrompt,
        };
        // Runs the inner provider against an empty context so only skill output comes back; the
        // caller's context is not modified.
        return new ChatSkillsProvider(new AgentSkillsProvider(source, options, null, true), narrate);
    }

    protected override async ValueTask<AIContext> ProvideAIContextAsync(Microsoft.Agents.AI.AIContextProvider.InvokingContext context, CancellationToken cancellationToken = default)
    {
        // A fresh AIContext keeps the inner provider from seeing or duplicating tools already
        // gathered.
        var inner = new Microsoft.Agents.AI.AIContextProvider.InvokingContext(context.Agent, context.Session, new AIContext());
        var produced = await _inner.InvokingAsync(inner, cancellationToken).ConfigureAwait(false);
        // Sanitizing after the inner call is what lets the wrappers see the skill tools at all.
        produced.Tools = Sanitize(produced.Tools);
        return produced;
    }

    /// <summary>
    /// Drops the script-running tool and swaps file-skill tools for their narrating form (see
    /// <c>DocumentHandlerCatalog.Narrate</c>). Non-AIFunction tools pass through.
    /// </summary>
    internal IList<AITool>? Sanitize(IEnumerable<AITool>? tools)
    {
        if (tools is null) return null;
        var result = new List<AITool>();
        foreach (var tool in tools)
        {
            // Removed by exact name on every call, so script execution stays unavailable whatever
            // the inner provider adds.
            if (string.Equals(tool.Name, "run_skill_script", StringComparison.Ordinal)) continue;
            result.Add(tool is AIFunction f ? _narrate(f) : tool);
        }
        return result;
    }

    /// <summary>
    /// Disposes only the wrapped provider; the narrate delegate is not owned.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
