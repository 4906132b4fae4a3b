namespace Ixrito.Chat.Storage;

/// <summary>A capability handle to a project folder middleware will serve
/// over the workspace FS tunnel. Write defaults false (read-only access).</summary>
public sealed record LinkedFolder(string Path, bool Write = false);
