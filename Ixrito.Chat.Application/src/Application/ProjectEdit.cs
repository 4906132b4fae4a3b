namespace Ixrito.Chat.Application;

using Ixrito.Chat.Storage;

/// <summary>
/// One project's edit of its memory text and its
/// linked folders.
/// </summary>
/// <param name="Name">The project's display name.</param>
/// <param name="Memory">The project's detail text.</param>
/// <param name="Folders">The linked folders.</param>
public sealed record ProjectEdit(
    string Name,
    string Memory,
    IReadOnlyList<LinkedFolder> Folders);
