namespace Ixrito.Chat;

/// <summary>One provider preset in the add-account dialog.</summary>
/// <param name="Id">Stable preset id, for example <c>anthropic</c>.</param>
/// <param name="Name">Display name.</param>
/// <param name="Note">Muted secondary line.</param>
/// <param name="Glyph">Provider glyph.</param>
public sealed record ChatProviderPreset(string Id, string Name, string Note, IconGlyph Glyph);

/// <summary>One synced account in the settings list.</summary>
/// <param name="Id">Stable account id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Detail">Muted provider and status line.</param>
/// <param name="Glyph">Provider glyph.</param>
/// <param name="IsActive">Whether this account is active.</param>
/// <param name="CanRemove">Whether the remove control is shown.</param>
public sealed record ChatAccountRow(
    string Id,
    string Name,
    string Detail,
    IconGlyph Glyph,
    bool IsActive,
    bool CanRemove);
