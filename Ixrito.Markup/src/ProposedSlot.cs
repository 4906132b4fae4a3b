namespace Ixrito.Markup;

/// <summary>An inferred slot assignment: the mutation front-end's next
/// operation into the markup seam's single mutation path.</summary>
public sealed record ProposedSlot(
    string Name,
    IReadOnlyList<string> Fill,
    string Why);
