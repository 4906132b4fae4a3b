namespace Ixrito;

/// <summary>Pops the OS file/folder dialogs.</summary>
public interface IFileDialogService
{
    /// <summary>The chosen file path, or null if cancelled. <paramref name="extension"/> is a filter (e.g. "png").</summary>
    string? OpenFile(string title, string? extension = null, string? initialDirectory = null);
    /// <summary>
    /// Returns null when the user cancels, like OpenFile.
    /// </summary>
    string? SaveFile(string title, string suggestedName, string? initialDirectory = null);

    /// <summary>The chosen folder path, or null if cancelled or not supported (the default).</summary>
    string? PickFolder(string title, string? initialDirectory = null) => null;
}
