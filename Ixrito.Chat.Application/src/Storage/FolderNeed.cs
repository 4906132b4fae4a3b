namespace Ixrito.Chat.Storage;

/// <summary>
/// (16) A folder the workflows of one project need on a runner.
/// </summary>
public sealed record FolderNeed(string ProjectName, string Path);
