namespace Ixrito.Chat.Storage;

/// <summary>
/// One saved conversation: its transcript, the model it last spoke to, the project it is filed
/// under, the agents that took part, and the folders linked to it. Saved whole on every change.
/// </summary>
public sealed record ChatSessionData
{
    /// <summary>How much of the first user message becomes the title.</summary>
    public const int TitleLength = 60;

    private readonly string _model = "";

    public string Id { get; init; } = "";

    /// <summary>Taken from the first user message until the user renames the chat.</summary>
    public string Title { get; init; } = "";

    public DateTime CreatedUtc { get; init; }

    /// <summary>When the session last changed; sync keeps the newer side by this.</summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>The project the session is filed under, or null for none.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Every agent that spoke in this session, in the order they first did.</summary>
    public IReadOnlyList<string> AgentIds { get; init; } = [];

    /// <summary>The model the session last used; empty when none was named.</summary>
    public string Model
    {
        get => _model;
        init => _model = value ?? "";
    }

    public IReadOnlyList<ChatMessage> Messages { get; init; } = [];

    /// <summary>The folders linked to this conversation.</summary>
    public IReadOnlyList<LinkedFolder> Folders { get; set; } = [];

    /// <summary>A new session holding <paramref name="transcript"/>, titled from its first user message.</summary>
    public static ChatSessionData Create(string id, string? model, IReadOnlyList<ChatMessage> transcript, DateTime nowUtc) => new()
    {
        Id = id,
        Title = TitleFrom(transcript),
        CreatedUtc = nowUtc,
        UpdatedUtc = nowUtc,
        Model = model ?? "",
        Messages = [.. transcript],
    };

    /// <summary>
    /// The session with <paramref name="transcript"/> in place of its messages. A session that has
    /// no title yet takes one from the transcript; a title already there is kept.
    /// </summary>
    public ChatSessionData WithTranscript(IReadOnlyList<ChatMessage> transcript, DateTime nowUtc) => this with
    {
        Messages = [.. transcript],
        Title = string.IsNullOrWhiteSpace(Title) ? TitleFrom(transcript) : Title,
        UpdatedUtc = nowUtc,
    };

    /// <summary>
    /// The session with <paramref name="agentId"/> among its agents. A null agent (the plain
    /// model) or one already recorded leaves the session as it is.
    /// </summary>
    public ChatSessionData WithAgent(string? agentId, DateTime nowUtc) =>
        agentId is null || AgentIds.Contains(agentId)
            ? this
            : this with { AgentIds = [.. AgentIds, agentId], UpdatedUtc = nowUtc };

    /// <summary>The messages, to load back into a chat pane.</summary>
    public IReadOnlyList<ChatMessage> ToTranscript() => Messages;

    /// <summary>
    /// The first line of the first user message, cut to <see cref="TitleLength"/> characters with
    /// an ellipsis; empty when the user has not spoken yet.
    /// </summary>
    private static string TitleFrom(IReadOnlyList<ChatMessage> transcript)
    {
        var first = transcript.FirstOrDefault(m => m.Role == ChatRole.User && !string.IsNullOrWhiteSpace(m.Text))?.Text.Trim();
        if (first is null) return "";
        var line = first.Split('\n', 2)[0].Trim();
        return line.Length <= TitleLength ? line : line[..TitleLength].TrimEnd() + "…";
    }
}

/// <summary>What a session list shows of a session, without its transcript.</summary>
public sealed record ChatSessionHeader(string Id, string Title, DateTime UpdatedUtc, string? ProjectId)
{
    /// <summary>The agents recorded on the session; empty when none.</summary>
    public IReadOnlyList<string> AgentIds { get; set; } = [];
}
