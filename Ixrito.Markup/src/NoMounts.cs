namespace Ixrito.Markup;

/// <summary>
/// The default mount provider: a placeholder for every mount, read from <see cref="PatternMounts"/>
/// (CXM-120) — the catalog's one-line description when the name is known, the name plus an
/// unknown marker when it is not, so a mount renders still as what it is, never an empty box.
/// A consumer binds the mounted view's components and replaces this with a real resolver.
/// </summary>
public sealed class NoMounts : IMountProvider
{
    /// <summary>The process-wide instance, for hosts that need no bindings at all.</summary>
    public static NoMounts Instance { get; } = new NoMounts();

    /// <inheritdoc />
    public UiElement Mount(string mount, IReadOnlyDictionary<string, string> inputs, Action<string>? raise)
    {
        // Lookup comes first because the caption differs by whether the catalog knows the name:
        // "grid · its description" versus "grid — not a published mount".
        var known = PatternMounts.TryGet(mount);
        // The declared contract is why this box is not empty: the mount's published name and
        // one-line description. An unknown name falls back to itself, flagged, so a host's own
        // mounts survive untranslated.
        var contract = known is null ? $"{mount} — not a published mount" : $"{mount} · {known.Description}";
        // Inputs and raise are ignored here; the placeholder never wires events, so nothing a
        // mount raises reaches the host until a real provider replaces this one.
        return new MountPlaceholder
        {
            Text = contract,
        };
    }
}
