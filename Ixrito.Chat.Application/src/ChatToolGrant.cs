namespace Ixrito.Chat;

/// <summary>
/// The chat's authority over one tool: whether it is offered by default, its
/// risk, and the confirmation question it triggers.
/// </summary>
/// <param name="Scoped">True when the tool only applies with an opened module (<c>module_id</c>).</param>
public sealed record ChatToolGrant(
    string Name,
    string Risk,
    bool DefaultEnabled,
    bool Scoped = false,
    string? ModuleId = null,
    string? ApprovalQuestion = null);

/// <summary>The opened picture surface — the only place a scoped tool may act.</summary>
/// <param name="ModuleId">The opened module's manifest id.</param>
/// <param name="Scope">The picture the module is rendering: its session id.</param>
public sealed record ChatToolModule(string ModuleId, string Scope);
