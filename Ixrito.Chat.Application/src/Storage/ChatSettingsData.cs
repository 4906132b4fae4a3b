namespace Ixrito.Chat.Storage;

/// <summary>
/// The positional parameters only seed the two private fields below. The explicit properties of the
/// same names replace the generated ones, so an init in an object initializer runs after the
/// constructor and wins: new ChatSettingsData("a") { DefaultModel = "b" } holds "b". Record
/// equality and `with` cover every private field here.
/// </summary>
public sealed record ChatSettingsData(string DefaultModel = "", string SystemPrompt = "")
{
    private readonly string defaultModel = DefaultModel;
    private readonly string systemPrompt = SystemPrompt;
    /// <summary>
    /// Holds default(DateTime), year 1 with Kind Unspecified, until a writer sets it.
    /// </summary>
    private readonly DateTime updatedUtc;
    private readonly DateTime? lastOpenedAt;
    /// <summary>
    /// Starts as an empty list, so Accounts is non-null unless a caller inits it to null. Record
    /// equality uses each field's default equality, which for arrays and List&lt;T&gt; compares
    /// references, so two documents with equal accounts in separate lists are unequal. `with`
    /// copies the reference, not the list.
    /// </summary>
    private readonly IReadOnlyList<ProviderAccount> accounts = [];
    /// <summary>
    /// No initializer, so this is null rather than empty until set.
    /// </summary>
    private readonly string activeAccountId;
    /// <summary>
    /// Reading defaults are floats; the whole-number literals below (10, 6, 18) convert implicitly.
    /// </summary>
    private readonly float fontScale = 1.1f;
    private readonly string theme = "dark";
    private readonly float lineHeight = 1.55f;
    private readonly float paragraphSpacing = 10;
    private readonly float listItemSpacing = 6;
    private readonly float messageSpacing = 18;
    /// <summary>
    /// 720 by default but nullable, so a caller can clear it to null.
    /// </summary>
    private readonly float? readingWidth = 720;
    private readonly bool expandActivityWhileRunning = true;
    private readonly bool railExpanded;
    /// <summary>
    /// Null by default, unlike the other flags, so "no preference" stays distinct from an explicit
    /// false.
    /// </summary>
    private readonly bool? reduceMotion;
    private readonly bool groundingEnabled = true;
    /// <summary>
    /// A budget of 60,000 characters, not tokens.
    /// </summary>
    private readonly int historyBudgetChars = 60_000;
    private readonly string defaultInteractionMode = "manual";
    private readonly bool autoApproveReadOnly = true;
    private readonly bool rememberApprovals;
    /// <summary>
    /// 50 calls with a 120-second timeout each, i.e. two minutes per call.
    /// </summary>
    private readonly int maxToolCalls = 50;
    private readonly int toolTimeoutSeconds = 120;
    /// <summary>
    /// Null until set, unlike Accounts, which starts empty; readers must handle null.
    /// </summary>
    private readonly IReadOnlyList<string> enabledToolGrants;
    private readonly string composerSendKey = "enter";
    private readonly int composerMaxLines = 8;
    private readonly string composerPlaceholder = "Ask anything…";
    private readonly bool restoreDraftOnReopen = true;
    private readonly bool parkDraftOnStagedRestore = true;
    private readonly bool showStageButton = true;
    private readonly bool showAttachButton = true;
    private readonly bool showLinkFoldersButton = true;
    private readonly bool showModelChip;
    private readonly bool showDictateButton = true;
    private readonly bool sendDictationImmediately;
    /// <summary>
    /// Null until set, like EnabledToolGrants; readers must handle null.
    /// </summary>
    private readonly IReadOnlyList<string> visibleSlashCommands;
    private readonly bool openDrawerOnSlash = true;
    private readonly int keepSessionDays = 0;
    /// <summary>
    /// 2048 MB, i.e. 2 GB, before LRU eviction starts.
    /// </summary>
    private readonly int attachmentCacheMb = 2048;
    private readonly bool syncToSpark = true;
    private readonly bool logRawTraffic;
    private readonly bool keepStreamTimings = true;
    private readonly string logLevel = "Information";
    /// <summary>
    /// Logs default to seven days. Sessions default to 0, which keeps them forever.
    /// </summary>
    private readonly int keepLogsDays = 7;
    /// <summary>
    /// 300 seconds is five minutes, 2.5 times the 120-second tool timeout.
    /// </summary>
    private readonly int requestTimeoutSeconds = 300;
    /// <summary>
    /// Probe interval of 30 seconds, a tenth of the request timeout.
    /// </summary>
    private readonly int serverProbeSeconds = 30;
    /// <summary>
    /// On by default. The TrustPinnedSparkCertificate summary sets out which calls this flag
    /// governs.
    /// </summary>
    private readonly bool trustPinnedSparkCertificate = true;
    private readonly bool experimentSplitView = true;
    private readonly bool experimentInlineFormRendering;
    private readonly bool experimentVoiceInput;

    public string DefaultModel
    {
        get => defaultModel;
        init => defaultModel = value;
    }

    public string SystemPrompt
    {
        get => systemPrompt;
        init => systemPrompt = value;
    }

    /// <summary>Last-write timestamp; set when the settings document is persisted.</summary>
    public DateTime UpdatedUtc
    {
        get => updatedUtc;
        init => updatedUtc = value;
    }

    /// <summary>When the user last opened the settings surface; drives the coach-mark pulse.</summary>
    public DateTime? LastOpenedAt
    {
        get => lastOpenedAt;
        init => lastOpenedAt = value;
    }

    /// <summary>Bound cloud provider accounts. API keys are stored in the protected secret vault, never here.</summary>
    public IReadOnlyList<ProviderAccount> Accounts
    {
        get => accounts;
        init => accounts = value;
    }

    /// <summary>Account the chat talks to; empty selects the local (lab) account.</summary>
    public string ActiveAccountId
    {
        get => activeAccountId;
        init => activeAccountId = value;
    }

    // Reading preferences — must load and persist independently of the (separate) settings-endpoint GET.
    public float FontScale
    {
        get => fontScale;
        init => fontScale = value;
    }

    public string Theme
    {
        get => theme;
        init => theme = value;
    }

    public float LineHeight
    {
        get => lineHeight;
        init => lineHeight = value;
    }

    public float ParagraphSpacing
    {
        get => paragraphSpacing;
        init => paragraphSpacing = value;
    }

    public float ListItemSpacing
    {
        get => listItemSpacing;
        init => listItemSpacing = value;
    }

    public float MessageSpacing
    {
        get => messageSpacing;
        init => messageSpacing = value;
    }

    public float? ReadingWidth
    {
        get => readingWidth;
        init => readingWidth = value;
    }

    /// <summary>Non-visual reading options. nulls mean "use default" — the client falls back to its built-ins.</summary>
    public bool ExpandActivityWhileRunning
    {
        get => expandActivityWhileRunning;
        init => expandActivityWhileRunning = value;
    }

    public bool RailExpanded
    {
        get => railExpanded;
        init => railExpanded = value;
    }

    public bool? ReduceMotion
    {
        get => reduceMotion;
        init => reduceMotion = value;
    }

    // ── Agentic grounding + run defaults (docs/chat-settings.md §4.1) ──
    public bool GroundingEnabled
    {
        get => groundingEnabled;
        init => groundingEnabled = value;
    }

    public int HistoryBudgetChars
    {
        get => historyBudgetChars;
        init => historyBudgetChars = value;
    }

    /// <summary>Mode a new turn starts in; the mode chip overrides it per conversation.</summary>
    public string DefaultInteractionMode
    {
        get => defaultInteractionMode;
        init => defaultInteractionMode = value;
    }

    public bool AutoApproveReadOnly
    {
        get => autoApproveReadOnly;
        init => autoApproveReadOnly = value;
    }

    public bool RememberApprovals
    {
        get => rememberApprovals;
        init => rememberApprovals = value;
    }

    public int MaxToolCalls
    {
        get => maxToolCalls;
        init => maxToolCalls = value;
    }

    public int ToolTimeoutSeconds
    {
        get => toolTimeoutSeconds;
        init => toolTimeoutSeconds = value;
    }

    /// <summary>The default client/<c>tool-grant-v1</c> policy (overridden per conversation by the Tools tab).</summary>
    public IReadOnlyList<string> EnabledToolGrants
    {
        get => enabledToolGrants;
        init => enabledToolGrants = value;
    }

    // ── Composer behaviour (docs/chat-overview.md §4.6) ──
    /// <summary>"enter" (shift+enter adds a newline) or "ctrl-enter" (enter adds a newline).</summary>
    public string ComposerSendKey
    {
        get => composerSendKey;
        init => composerSendKey = value;
    }

    public int ComposerMaxLines
    {
        get => composerMaxLines;
        init => composerMaxLines = value;
    }

    public string ComposerPlaceholder
    {
        get => composerPlaceholder;
        init => composerPlaceholder = value;
    }

    /// <summary>When off, reopening a conversation always starts with a clean composer.</summary>
    public bool RestoreDraftOnReopen
    {
        get => restoreDraftOnReopen;
        init => restoreDraftOnReopen = value;
    }

    /// <summary>
    /// When off, a staged-return restore (<c>?c=&lt;id&gt;</c> from the portal,
    /// <c>IXRITO-CHAT.md</c> §2.1) discards the draft as it loads — the user opted
    /// out of carrying a half-typed prompt into a different room, no <c>Continue</c>
    /// affordance. Normal reopen (<see cref="RestoreDraftOnReopen"/>) is unaffected.
    /// </summary>
    public bool ParkDraftOnStagedRestore
    {
        get => parkDraftOnStagedRestore;
        init => parkDraftOnStagedRestore = value;
    }

    // ── Composer affordances (docs/chat-settings.md §4.3) ──
    public bool ShowStageButton
    {
        get => showStageButton;
        init => showStageButton = value;
    }

    public bool ShowAttachButton
    {
        get => showAttachButton;
        init => showAttachButton = value;
    }

    public bool ShowLinkFoldersButton
    {
        get => showLinkFoldersButton;
        init => showLinkFoldersButton = value;
    }

    public bool ShowModelChip
    {
        get => showModelChip;
        init => showModelChip = value;
    }

    public bool ShowDictateButton
    {
        get => showDictateButton;
        init => showDictateButton = value;
    }

    public bool SendDictationImmediately
    {
        get => sendDictationImmediately;
        init => sendDictationImmediately = value;
    }

    public IReadOnlyList<string> VisibleSlashCommands
    {
        get => visibleSlashCommands;
        init => visibleSlashCommands = value;
    }

    public bool OpenDrawerOnSlash
    {
        get => openDrawerOnSlash;
        init => openDrawerOnSlash = value;
    }

    // ── Data & storage (docs/chat-settings.md §4.4) ──
    /// <summary>Auto-prune sessions untouched this long (0 = keep forever) — applied on open (§4.4).</summary>
    public int KeepSessionDays
    {
        get => keepSessionDays;
        init => keepSessionDays = value;
    }

    /// <summary>Attachment-cache soft cap in MB, evicted LRU (§4.4).</summary>
    public int AttachmentCacheMb
    {
        get => attachmentCacheMb;
        init => attachmentCacheMb = value;
    }

    /// <summary>Mirror completed, link-eligible 1:1 Chat sessions into Spark project/session/invocation rows.</summary>
    public bool SyncToSpark
    {
        get => syncToSpark;
        init => syncToSpark = value;
    }

    // ── Diagnostics (docs/chat-settings.md §4.5) ──
    /// <summary>Log request/response bodies (can contain prompts) ⇒ diagnostics.jsonl (§4.5).</summary>
    public bool LogRawTraffic
    {
        get => logRawTraffic;
        init => logRawTraffic = value;
    }

    public bool KeepStreamTimings
    {
        get => keepStreamTimings;
        init => keepStreamTimings = value;
    }

    public string LogLevel
    {
        get => logLevel;
        init => logLevel = value;
    }

    public int KeepLogsDays
    {
        get => keepLogsDays;
        init => keepLogsDays = value;
    }

    public int RequestTimeoutSeconds
    {
        get => requestTimeoutSeconds;
        init => requestTimeoutSeconds = value;
    }

    public int ServerProbeSeconds
    {
        get => serverProbeSeconds;
        init => serverProbeSeconds = value;
    }

    // ── Remote TLS ──
    /// <summary>
    /// Accept the tofu-pinned self-signed certificate of the paired Spark remote even when the
    /// OS trust store rejects it (docs/chat-overview.md §6 "tofu pinning"). The relay's
    /// connect/poll/submit calls use this flag instead of disabling certificate validation:
    /// off ⇒ every HTTPS call to the remote validates against the OS trust store; on ⇒ calls to
    /// the paired remote also accept its pinned certificate. The preview/upload channel
    /// (<c>InlineFormEphemeral</c>) always pins regardless, because its whole guarantee is that
    /// the resolver's certificate is the one the consent prompt showed, never a CA-anchored one.
    /// </summary>
    public bool TrustPinnedSparkCertificate
    {
        get => trustPinnedSparkCertificate;
        init => trustPinnedSparkCertificate = value;
    }

    // ── Experiments (docs/chat-settings.md §4.6) ──
    public bool ExperimentSplitView
    {
        get => experimentSplitView;
        init => experimentSplitView = value;
    }

    /// <summary>Load <c>ixrito-spark-forms.js</c> (<c>InlineFormRender.cs</c>) on pages carrying fenced form cards.</summary>
    public bool ExperimentInlineFormRendering
    {
        get => experimentInlineFormRendering;
        init => experimentInlineFormRendering = value;
    }

    public bool ExperimentVoiceInput
    {
        get => experimentVoiceInput;
        init => experimentVoiceInput = value;
    }
}
