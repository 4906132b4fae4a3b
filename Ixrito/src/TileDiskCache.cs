namespace Ixrito;

/// <summary>
/// Tiles kept on disk across application restarts.
/// </summary>
/// <remarks>
/// Read-through below memory, write-through on every body that lands.
/// Eviction is least-recently-used, trimmed above the cap; a file's last-write
/// time tracks use rather than first arrival, which is what orders it when the
/// directory is walked on the next start.
/// </remarks>
public sealed class TileDiskCache
{
    /// <summary>
    /// Default size cap: 256 MiB.
    /// </summary>
    public const long DefaultMaxBytes = 256L << 20;

    public TileDiskCache(string directory, long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        Directory = System.IO.Path.GetFullPath(directory);
        // Clamped to at least one byte, so zero or negative caps still let Write skip any
        // non-empty body.
        MaxBytes = Math.Max(1, maxBytes);
    }

    /// <summary>
    /// The root of the cache; every file beneath it is one tile.
    /// </summary>
    public string Directory { get; }

    /// <summary>
    /// Size above which <see cref="Write"/> trims.
    /// </summary>
    public long MaxBytes { get; }

    /// <summary>
    /// Bytes held across all files.
    /// </summary>
    public long TotalBytes { get { lock (_gate) { Scan(); return _order.Sum(e => e.Item2); } } }

    /// <summary>
    /// File for a tile: the directory, the source, then <c>z/x/y</c>.
    /// </summary>
    /// <remarks>
    /// The source id is made safe for a file name but kept as its own directory
    /// rather than a file-name prefix, so two backends never collide.
    /// </remarks>
    public string PathOf(string sourceId, TileCoord key) =>
        System.IO.Path.Combine(Directory, Safe(sourceId),
                               key.Z.ToString(System.Globalization.CultureInfo.InvariantCulture),
                               key.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                               key.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tile");

    /// <summary>
    /// Whether the tile is held on disk.
    /// </summary>
    public bool Contains(string sourceId, TileCoord key)
    {
        lock (_gate) { Scan(); return _index.ContainsKey(PathOf(sourceId, key)); }
    }

    /// <summary>
    /// Bytes already on disk for a tile, touching it for eviction order when there.
    /// </summary>
    public byte[]? TryRead(string sourceId, TileCoord key)
    {
        var path = PathOf(sourceId, key);
        lock (_gate)
        {
            Scan();

            if (!_index.TryGetValue(path, out var node)) { return null; }
            try
            {
                var bytes = File.ReadAllBytes(path);
                // Moved to the front only after a successful read, so a failed read leaves order
                // untouched before Forget.
                _order.Remove(node);
                _order.AddFirst(node);
                // Stamping the write time persists recency, so the next start's scan orders this
                // tile as just used.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                return bytes;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // No longer readable: drop it and degrade to the wire.
                Forget(node);
                return null;
            }
        }
    }

    /// <summary>
    /// Store a tile's bytes and trim to <see cref="MaxBytes"/>.
    /// </summary>
    /// <remarks>
    /// Silent on failure throughout: this layer is a <i>saving</i>, so a
    /// write that doesn't happen is the same as one that wasn't needed.
    /// A body larger than the whole cap never fits and would empty the
    /// directory; skipped rather than made to cause that.
    /// </remarks>
    public void Write(string sourceId, TileCoord key, byte[] bytes)
    {
        // Bodies larger than the cap are skipped; one exactly at the cap is stored and evicts
        // every other file.
        if (bytes.Length > MaxBytes) { return; }

        var path = PathOf(sourceId, key);
        lock (_gate)
        {
            Scan();
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

                // Rename over the target so no reader ever sees half a tile.
                var tmp = path + ".part";
                File.WriteAllBytes(tmp, bytes);
                // Overwrite lets a re-store replace the old tile in one step; the stale ".part"
                // name never matches the "*.tile" scan.
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return;
            }

            // Any previous entry is dropped only after the move succeeded; a failed write keeps
            // the old file indexed.
            if (_index.TryGetValue(path, out var existing))
            {
                // A re-store: drop the previous entry so the add below doesn't double-count.
                Forget(existing);
            }
            _index[path] = _order.AddFirst((path, (long)bytes.Length));

            // Recomputed from the list rather than tracked, so a replaced or forgotten entry can
            // never leave a stale running total.
            var total = _order.Sum(e => e.Item2);
            while (total > MaxBytes)
            {
                var oldest = _order.Last;
                // The just-written entry sits at the front, so reaching it means everything older
                // is gone; it is kept even if the total still exceeds the cap.
                if (oldest is null || ReferenceEquals(oldest, _index[path])) { break; }

                total -= oldest.Value.Item2;
                Forget(oldest);
                // The entry is dropped even if the delete fails, so an undeletable file stops
                // counting toward the cap.
                try { File.Delete(oldest.Value.Item1); } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
            }
        }
    }

    // Most recently used at the front, eviction end at the tail; the value
    // carries the file's path and its byte count.
    private readonly LinkedList<(string, long)> _order = new();
    private readonly Dictionary<string, LinkedListNode<(string, long)>> _index = new(StringComparer.Ordinal);

    private void Forget(LinkedListNode<(string, long)> node)
    {
        _order.Remove(node);
        _index.Remove(node.Value.Item1);
    }

    private bool _scanned;
    private readonly object _gate = new();

    private void Scan()
    {
        // Runs once per instance under the gate; files added outside this instance afterwards are
        // never indexed.
        if (_scanned) { return; }
        _scanned = true;

        if (!System.IO.Directory.Exists(Directory)) { return; }

        // Newest first, so the oldest files sit at the eviction end.
        foreach (var file in new System.IO.DirectoryInfo(Directory)
                     .EnumerateFiles("*.tile", System.IO.SearchOption.AllDirectories)
                     .OrderByDescending(f => f.LastWriteTimeUtc))
        {
            // Keys use the full path, matching PathOf, which is built from the full path taken in
            // the constructor.
            _index[file.FullName] = _order.AddLast((file.FullName, file.Length));
        }
    }

    private static string Safe(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Dots become underscores too, so an id like ".." can't climb out of the cache directory;
        // distinct ids may still map to one name.
        var safe = id.Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray();
        // An empty id would otherwise collapse the source directory into the root.
        return safe.Length == 0 ? "_" : new string(safe);
    }
}
