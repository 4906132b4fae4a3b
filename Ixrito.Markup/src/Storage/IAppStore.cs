/*
 * Groups the path-based operations storage callers need into one contract: reading text or bytes,
 * checking existence and last write times, writing, creating, deleting, moving and copying, and
 * listing files and directories.
 */
namespace Ixrito.Markup.Storage;

/// <summary>The file operations app definitions and data are read and written through
/// (<see cref="AppStore.Current"/>).</summary>
public interface IAppStore
{
    string ReadAllText(string path);
    byte[] ReadAllBytes(string path);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    DateTime GetLastWriteTimeUtc(string path);
    void WriteAllText(string path, string content);
    void WriteAllBytes(string path, byte[] content);
    void CreateDirectory(string path);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);
    void MoveFile(string source, string destination);
    void MoveDirectory(string source, string destination);
    void CopyFile(string source, string destination, bool overwrite);
    /// <summary>
    /// Of the listing calls, only this one takes a recursive flag; GetFiles and GetDirectories take
    /// none, and GetDirectories takes no pattern either.
    /// </summary>
    IEnumerable<string> EnumerateFiles(string directory, string pattern, bool recursive);
    string[] GetFiles(string directory, string pattern);
    string[] GetDirectories(string directory);
}
