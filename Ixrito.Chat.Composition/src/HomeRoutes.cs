/*
 * Groups nine callbacks into one immutable positional record, so callers pass them together as a
 * single value.
 */
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// ShowSettings takes a nullable category, so a call may pass null.
/// </summary>
public sealed record HomeRoutes(
    Action ShowChats,
    Action FocusChatList,
    Action ShowRuns,
    Action ShowProjects,
    Action ShowAgents,
    Action<ChatSettingsCategory?> ShowSettings,
    Action<string> OpenAgentEditor,
    Action<ChatAgentData> SelectAgent,
    Action ForgetRemote);
