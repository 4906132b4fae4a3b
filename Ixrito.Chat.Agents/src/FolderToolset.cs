namespace Ixrito.Chat.Agents;

/// <summary>The agent's view of folders the user has linked to the thread — the
/// no-sandbox move: instead of a catalog to copy ads into, the form lives on the
/// user's disk and the agent edits it in place. list/read/write, each confined to
/// the linked roots (path traversal is rejected); write is a
/// separately granted capability exactly like booking.</summary>
public sealed class FolderToolset
{
    /// <summary>Read results are capped so a big bundle can't blow the context —
    /// the agent gets the head plus a note, and can write targeted fixes.</summary>
    private const int ReadCapBytes = 256 * 1024;

    private readonly IReadOnlyList<(string Path, bool Write)> _roots;
    private IReadOnlyList<AgentTool>? _tools;

    public FolderToolset(IEnumerable<(string Path, bool Write)> folders)
    {
        // Roots are normalized once to full paths without a trailing separator, so Inside can
        // compare them with plain ordinal string checks.
        _roots = folders.Select(f => (Path: Path.TrimEndingDirectorySeparator(Path.GetFullPath(f.Path)), f.Write)).ToList();
    }

    /// <summary>
    /// Built lazily and cached, so the root list baked into the tool descriptions is fixed at first
    /// access.
    /// </summary>
    public IReadOnlyList<AgentTool> Tools => _tools ??= Build();

    private IReadOnlyList<AgentTool> Build()
    {
        var names = string.Join(", ", _roots.Select(r => r.Path + (r.Write ? " (writable)" : " (read-only)")));
        return
        [
            new AgentTool("list_files",
                $"Lists files and folders. Linked folders: {names}. Pass a path inside one of them, or nothing for the roots themselves.",
                (string? path = null) => ListFiles(path)),
            new AgentTool("read_file",
                "Reads a text file from a linked folder. Absolute path, or relative to a linked root.",
                (string path) => ReadFile(path)),
            new AgentTool("write_file",
                "Writes a text file. Only allowed inside linked folders whose Write toggle is on.",
                (string path, string content) => WriteFile(path, content), ApprovalQuestion: "Write to a linked folder — allow write_file?"),
        ];
    }

    internal string ListFiles(string? path)
    {
        // An empty path, "." or "/" means the roots themselves and is never resolved, so listing
        // works even when no root allows writing.
        if (string.IsNullOrWhiteSpace(path) || path is "." or "/")
            return _roots.Count == 0 ? "No folders are linked." : string.Join('\n', _roots.Select(r => r.Path + "/  " + (r.Write ? "(writable)" : "(read-only)")));
        var full = Resolve(path, forWrite: false);
        if (!Directory.Exists(full)) return $"ERROR: '{path}' is not a folder inside a linked root.";
        var entries = Directory.EnumerateFileSystemEntries(full).OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
            .Select(e => Directory.Exists(e) ? Path.GetFileName(e) + "/" : Path.GetFileName(e)).ToList();
        return entries.Count == 0 ? "(empty)" : string.Join('\n', entries);
    }

    internal string ReadFile(string path)
    {
        var full = Resolve(path, forWrite: false);
        if (!File.Exists(full)) return $"ERROR: '{path}' does not exist inside a linked root.";
        using var stream = File.OpenRead(full);
        // Allocates at most ReadCapBytes; a 1 MB file reads only the first 256 KB and reports
        // "truncated at 256 KB of 1024 KB".
        var buffer = new byte[Math.Min(stream.Length, ReadCapBytes)];
        stream.ReadExactly(buffer);
        // The cut can fall inside a multi-byte UTF-8 sequence, which decodes as a replacement
        // character at the end.
        var text = System.Text.Encoding.UTF8.GetString(buffer);
        return stream.Length > ReadCapBytes
            ? text + $"\n… (truncated at {ReadCapBytes / 1024} KB of {stream.Length / 1024} KB)"
            : text;
    }

    internal string WriteFile(string path, string content)
    {
        var full = Resolve(path, forWrite: true);
        // Creates missing parent folders so a write can add new subfolders under a writable root.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return $"Wrote {System.Text.Encoding.UTF8.GetByteCount(content)} bytes to {full}";
    }

    /// <summary>Resolve a (possibly relative) path against the linked roots: the
    /// result must stay inside one of them (forWrite: inside a writable one).
    /// Relative paths try each root in order so "index.html" resolves in whichever
    /// root holds it for reads; writes without an existing match go to the first
    /// root that allows them.</summary>
    internal string Resolve(string path, bool forWrite)
    {
        var roots = _roots.Where(r => !forWrite || r.Write).Select(r => r.Path).ToList();
        // Throws rather than returning an error string, so callers see an exception when nothing
        // matches the required access.
        if (roots.Count == 0) throw new InvalidOperationException(forWrite ? "No linked folder allows writing — turn a folder's Write toggle on first." : "No folders are linked.");
        if (Path.IsPathRooted(path))
        {
            var abs = Path.GetFullPath(path);
            // Absolute paths are accepted only after GetFullPath collapses ".." segments, so
            // "root/../x" is judged by where it really lands.
            if (!Inside(abs, roots)) throw new InvalidOperationException($"'{path}' is outside every linked folder{(forWrite ? " with Write enabled" : "")}.");
            return abs;
        }
        foreach (var root in roots)
        {
            var candidate = Path.GetFullPath(Path.Combine(root, path));
            // A root is chosen only if the candidate already exists there; writes with no existing
            // match fall back to the first writable root below.
            if (Inside(candidate, [root]) && (File.Exists(candidate) || Directory.Exists(candidate))) return candidate;
        }
        // Reads with no existing match fall back to the first root so the caller gets a "does not
        // exist" message instead of a throw.
        var first = Path.GetFullPath(Path.Combine(roots[0], path));
        if (!Inside(first, [roots[0]])) throw new InvalidOperationException($"'{path}' escapes the linked folders.");
        return first;
    }

    private static bool Inside(string fullPath, IReadOnlyList<string> roots)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(fullPath);
        // Appending the separator stops a sibling like "/data2" from matching root "/data"; the
        // comparison is ordinal, so case differences count as outside.
        return roots.Any(root => trimmed.Equals(root, StringComparison.Ordinal)
                                 || trimmed.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
}
