using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Decoded tile images, bounded by LRU.
///
/// This keeps the last <see cref="Capacity"/> decodes alive across frames, so a tile drawn again
/// does not have to be decoded again.
///
/// A negative result is not cached; only decoded images are held.
/// </summary>
public sealed class TileMemoryCache
{
    public const int DefaultCapacity = 256;

    private readonly Dictionary<TileCoord, LinkedListNode<(TileCoord Key, SKImage Image)>> _map = [];
    private readonly LinkedList<(TileCoord Key, SKImage Image)> _order = [];

    public TileMemoryCache(int capacity = DefaultCapacity)
    {
        // Zero or negative capacity becomes 1, so an Add always keeps its own image.
        Capacity = Math.Max(1, capacity);
    }

    public int Capacity { get; }
    public int Count => _map.Count;
    public bool Contains(TileCoord key) => _map.ContainsKey(key);

    /// <summary>Returns the cached decoded image and marks it recently used.</summary>
    public bool TryGet(TileCoord key, out SKImage image)
    {
        if (!_map.TryGetValue(key, out var node))
        {
            image = null!;
            return false;
        }
        // Moves the same node rather than a copy, so the map entry stays valid.
        _order.Remove(node);
        _order.AddFirst(node);
        image = node.Value.Image;
        return true;
    }

    /// <summary>
    /// Takes ownership of <paramref name="image"/>. It disposes what it evicts, including a
    /// previous entry for the same key, so a caller must not draw an image after adding it.
    /// </summary>
    public void Add(TileCoord key, SKImage image)
    {
        if (_map.Remove(key, out var existing))
        {
            _order.Remove(existing);
            // The outgoing copy is disposed unless it is the very image being re-added.
            if (!ReferenceEquals(existing.Value.Image, image)) existing.Value.Image.Dispose();
        }
        _map[key] = _order.AddFirst((key, image));

        // Evicts from the tail, the least recently used end. Since Capacity is at least 1, an
        // overflow means two or more entries, so the image just added at the head is never the one
        // dropped.
        while (_map.Count > Capacity && _order.Last is { } stale)
        {
            _order.RemoveLast();
            _map.Remove(stale.Value.Key);
            stale.Value.Image.Dispose();
        }
    }

    /// <summary>Disposes every cached image.</summary>
    public void Clear()
    {
        // Images already returned by TryGet are disposed too.
        foreach (var entry in _order) entry.Image.Dispose();
        _order.Clear();
        _map.Clear();
    }
}
