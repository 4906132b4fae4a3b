namespace Ixrito.Chat;

/// <summary>Row uitenhouder bubbles voor het enabled-agents blok (<c>sel_agent_row</c>).</summary>
public sealed record ChatAgentRow(
    string Id,
    string Name,
    string Summary,
    string Meta,
    string Scope,
    bool Enabled);

/// <summary>Project multi-select op onderkant 480-canvas (<c>projrow</c>).</summary>
public sealed record ChatAgentProjectTick(
    string Id,
    string Name,
    int ChatCount,
    bool Ticked);
