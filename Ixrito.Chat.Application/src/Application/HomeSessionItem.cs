namespace Ixrito.Chat.Application;

/// <summary>A recent chat on Home: its id, its title and where and when it was last touched.</summary>
public sealed record HomeSessionItem(string Id, string Title, string Detail);
