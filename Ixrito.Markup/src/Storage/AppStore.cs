using System;
using System.IO;

namespace Ixrito.Markup.Storage;

/// <summary>
/// The single access point for app file I/O. Loaders resolve definition
/// files through the current store, which is what lets the same shells run
/// against the local file app store or another backend
/// (spec §17.1, STORAGE-CATALOG.md §2).
/// </summary>
public static class AppStore
{
    /// <summary>
    /// Process-wide mutable default. Changing it affects every later caller, including callers on
    /// other threads.
    /// </summary>
    private static IAppStore _current = new FileAppStore();

    /// <summary>
    /// The store all catalog/serve/dev code reads app definitions and data
    /// through. Defaults to <see cref="FileAppStore"/>; swap it (at shell
    /// startup or in tests) to route everything through another backend.
    /// </summary>
    public static IAppStore Current
    {
        get => _current;
        // Null is rejected, which guarantees Current is never null.
        set => _current = value ?? throw new ArgumentNullException(nameof(value));
    }
}

/// <summary>Local filesystem store — the default.</summary>
public sealed class FileAppStore : IAppStore
{
    public string ReadAllText(string path) => File.ReadAllText(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

    /// <summary>
    /// The parent directories are created first. This lets writes to nested app paths succeed on a
    /// fresh root.
    /// </summary>
    public void WriteAllText(string path, string content)
    {
        EnsureParent(path);
        File.WriteAllText(path, content);
    }

    public void WriteAllBytes(string path, byte[] content)
    {
        EnsureParent(path);
        File.WriteAllBytes(path, content);
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    /// <summary>
    /// File.Move without overwrite throws if the destination already exists. Only the parent
    /// directory is created here.
    /// </summary>
    public void MoveFile(string source, string destination)
    {
        EnsureParent(destination);
        File.Move(source, destination);
    }

    /// <summary>
    /// Unlike the file operations, this does not create the destination's parent directory.
    /// </summary>
    public void MoveDirectory(string source, string destination) => Directory.Move(source, destination);

    public void CopyFile(string source, string destination, bool overwrite)
    {
        EnsureParent(destination);
        File.Copy(source, destination, overwrite);
    }

    /// <summary>
    /// A missing directory gives an empty result instead of throwing DirectoryNotFoundException.
    /// GetFiles and GetDirectories below behave the same way.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> EnumerateFiles(string directory, string pattern, bool recursive)
        => Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            : Array.Empty<string>();

    public string[] GetFiles(string directory, string pattern)
        => Directory.Exists(directory) ? Directory.GetFiles(directory, pattern) : Array.Empty<string>();

    public string[] GetDirectories(string directory)
        => Directory.Exists(directory) ? Directory.GetDirectories(directory) : Array.Empty<string>();

    private static void EnsureParent(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // For a bare file name there is no directory part, so nothing is created and the write
        // goes to the current directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }
}
