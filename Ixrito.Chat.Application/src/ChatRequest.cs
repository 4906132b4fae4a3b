using System.Collections.Generic;

namespace Ixrito.Chat;

/// <summary>A chat-completion request — a model plus the conversation so far (system turn included).</summary>
public sealed record ChatRequest(string Model, IReadOnlyList<ChatMessage> Messages);
