namespace Ixrito.Chat;

/// <summary>One agent a schedule may run: its id and display name.</summary>
public sealed record ChatScheduleAgentOption(string Id, string Name);

/// <summary>One project a schedule may run in; a null id is the standalone choice.</summary>
public sealed record ChatScheduleProjectOption(string? Id, string Name);
