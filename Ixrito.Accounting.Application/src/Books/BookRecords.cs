using System.Collections;

namespace Ixrito.Accounting.Application.Books;

/// <summary>One action of the permission studio and whether it is granted.</summary>
public sealed record PermissionRow(string Action, string Description, bool Granted);

/// <summary>A practice ledger a book can be started from.</summary>
public sealed record SampleLedger(string Id, string Name, string Description, int AccountCount);

/// <summary>
/// A read-only list that equals another with the same items in the same order, so a record
/// holding one compares by content.
/// </summary>
public sealed class EquatableList<T> : IReadOnlyList<T>, IEquatable<EquatableList<T>>
{
    private readonly T[] _items;

    public EquatableList(IEnumerable<T> items) => _items = [.. items];

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(EquatableList<T>? other) =>
        other is not null && _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default);

    public override bool Equals(object? obj) => obj is EquatableList<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items)
        {
            hash.Add(item);
        }
        return hash.ToHashCode();
    }
}
