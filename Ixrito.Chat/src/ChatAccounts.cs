namespace Ixrito.Chat;

public enum ChatAccountEditorMode
{
    Edit,
    Create,

    /// <summary>The same as <see cref="Create"/>.</summary>
    Add = Create,
}

public enum ChatAgentAction
{
    Edit,
    Duplicate,
    Delete,
    ToggleEnabled,

    /// <summary>Start a chat with the agent.</summary>
    Run,
}

public enum ChatAgentEditorTab
{
    Identity,
    Access,
}

public enum ChatRunOutcome
{
    /// <summary>
    /// Running is the only non-terminal outcome; the other three end a run.
    /// </summary>
    Running,
    Done,
    Stopped,
    Failed,

    /// <summary>The same as <see cref="Done"/>.</summary>
    Succeeded = Done,
}

public enum ChatSettingsCategory
{
    Accounts,
    Appearance,
    Composer,
    AgentsTools,
    Skills,
    DataSync,
    Advanced,

    /// <summary>The same as <see cref="AgentsTools"/>.</summary>
    Agent = AgentsTools,

    /// <summary>The same as <see cref="AgentsTools"/>.</summary>
    Tools = AgentsTools,

    /// <summary>The same as <see cref="AgentsTools"/>: runners are picked per agent there.</summary>
    Runner = AgentsTools,
}

/// <summary>
/// The small transcription pill's states (docs/design/chat-speech.md §3): idle (the pill next to Send),
/// listening (red, filling as speech arrives), and transcribing (a spinner, between release and results).
/// </summary>
public enum DictationState
{
    /// <summary>
    /// Idle is the first member and therefore the default value of the type.
    /// </summary>
    Idle,
    Listening,
    Transcribing,

    /// <summary>The same as <see cref="Listening"/>.</summary>
    Recording = Listening,
}

/// <summary>
/// The small transcription pill's contract (docs/design/chat-speech.md §3), implemented by the surfaces that
/// accept dictation and consumed by the orchestrator, which owns the recorder and never touches an
/// implementation type directly.
/// </summary>
public interface IDictationSurface
{
    /// <summary>Fires on the mic's pointer-down — the orchestrator turns the recorder on and shows State = Listening.</summary>
    event Action DictationPressed;

    /// <summary>Fires on the mic's pointer-up while still Listening — the orchestrator commits the take.</summary>
    event Action DictationReleased;

    /// <summary>The boundary where final text lands, optionally sending it straight away.</summary>
    void AcceptDictation(string text, bool send);

    /// <summary>Shows a notice (docs/design/chat-speech.md §6.2) where transcribed text would otherwise land.</summary>
    void ShowDictationNotice(string notice);

    /// <summary>
    /// Drives the pill's look; the orchestrator calls it as it moves between Idle, Listening and
    /// Transcribing.
    /// </summary>
    void ShowDictation(DictationState state);
}

/// <summary>Prompts staged for later (docs/design/chat-prompt-button.md §3): loads and saves the whole list
/// at once.</summary>
public interface IStagedPromptStore
{
    IReadOnlyList<string> Load();
    void Save(IReadOnlyList<string> prompts);
}

public enum SkillsView
{
    Library,
    Editor,
}

public enum WorkflowInputKind
{
    Text,
    Number,
    Boolean,
    Choice,
    Json,
}

public enum WorkflowIssueSeverity
{
    /// <summary>
    /// The footer treats every non-Error severity as a warning when counting, so a new member here
    /// would be tallied as a warning.
    /// </summary>
    Error,
    Warning,
}

public enum WorkflowPortSide
{
    In,
    Out,
}

/// <summary>The kind of scannable event row in a workflow walkthrough (docs/design/workflow-trace.md §2.11).</summary>
public enum WorkflowTraceKind
{
    /// <summary>
    /// A step that completes or fails is expected to have a StepStarted row earlier in the
    /// walkthrough.
    /// </summary>
    StepStarted,
    StepCompleted,
    StepFailed,
    Note,

    /// <summary>The same as <see cref="StepStarted"/>.</summary>
    InvokeStart = StepStarted,

    /// <summary>The same as <see cref="StepCompleted"/>.</summary>
    InvokeEnd = StepCompleted,

    /// <summary>The same as <see cref="StepFailed"/>.</summary>
    Failed = StepFailed,

    /// <summary>The same as <see cref="Note"/>: a step waiting on the user.</summary>
    Waiting = Note,

    /// <summary>The same as <see cref="Note"/>: a line of the run's text.</summary>
    Status = Note,
}

/// <summary>The tone of an event, named rather than hue-specific so Theme can map it to a status hue later
/// without changing this type — consistent with Theme's palette-comes-later stance.</summary>
public enum WorkflowEventTone
{
    Step,
    Routing,
    Approval,
    Completion,

    /// <summary>The same as <see cref="Step"/>.</summary>
    Normal = Step,

    /// <summary>The same as <see cref="Routing"/>: a decision the run took.</summary>
    Info = Routing,

    /// <summary>The same as <see cref="Completion"/>.</summary>
    Ok = Completion,

    /// <summary>The same as <see cref="Approval"/>: a failure or a question waiting on the user.</summary>
    Err = Approval,
}

/// <summary>The kind of one step in a workflow (docs/design/business-workflow.md §3).</summary>
public enum WorkflowStepKind
{
    Agent,
    Tool,
    Condition,
    Approval,
    FanOut,
    FanIn,
    SetVariable,
    SubWorkflow,
    Output,
}

/// <summary>A step's state in the graph view (docs/design/business-workflow.md §8b.3). Running is the live
/// state; the others are simply the colours of a finished or pending run.</summary>
public enum WorkflowRunState
{
    /// <summary>
    /// Idle is the default value, so a step with no assigned state reads as Idle.
    /// </summary>
    Idle,
    Waiting,
    Running,
    Done,
    Failed,
    Skipped,

    /// <summary>The same as <see cref="Done"/>.</summary>
    Completed = Done,
}

/// <summary>The kind of one thing a user did to the canvas (docs/design/business-workflow.md §8b.5).</summary>
public enum WorkflowEditKind
{
    AddNode,
    MoveNodes,
    Connect,
    Disconnect,
    Delete,
    SetProperty,
}

/// <summary>A saved workflow definition's managed row action.</summary>
public enum WorkflowRowAction
{
    Rename,
    Duplicate,
    Delete,
}

public enum SkillSource
{
    Folder,
    BuiltIn,
}

public enum SkillIssueKind
{
    Invalid,
    Shadowed,
}
