namespace Ixrito.Markup;

using Ixrito.Reveal;

/// <summary>The options of one slot in a record's form: literal values
/// or a source, how the label is composed, what the slot holds, how it
/// resolves and whether it takes several values. Ixrito supplies
/// caret, escape, sizing, top layer</summary>
public sealed record RecordFormOptions(
    IReadOnlyList<string> Literal, string Source,
    string? ComposedLabel, string? Holds, string? Resolve, bool Multi
)
{
    /// <summary>
    /// Optional and outside the positional parameters, so it is set with an object initializer or a
    /// with-expression. When it is null, no RecordFormAdd is attached to the slot. It still takes
    /// part in the record's generated equality, like the positional members.
    /// </summary>
    public RecordFormAdd? Add { get; init; }
}

/// <summary>The button that creates the record still missing on the
/// other side</summary>
public sealed record RecordFormAdd(
    string Label, string TakesKey, string? TakesLabel, string Creates
);

/// <summary>The header's status: the control that shows it, whether it
/// may be set, the field it reads, its default, how it is derived, the
/// graph it belongs to and the transitions offered from each state</summary>
public sealed record RecordFormHeaderStatus(
    string Control, bool Settable, string Field,
    string Default, string Derived, string Graph,
    IReadOnlyDictionary<string, IReadOnlyList<RecordFormTransition>> Transitions
)
{
    /// <summary>Whether a person moves the status: a settable
    /// status badge</summary>
    public bool Moves => Control == "StatusBadge" && Settable;

    /// <summary>The actors whose moves count as a person's; empty means
    /// every transition is offered</summary>
    public IReadOnlyList<string> ByPerson { get; init; } = [];

    /// <summary>The transitions from the given state that a person may
    /// make - filtered by ByPerson when it is set. A state with no
    /// transitions yields an empty list</summary>
    public IReadOnlyList<RecordFormTransition> PersonMoves(string state)
        => Transitions.TryGetValue(state, out var moves)
            ? ByPerson.Count == 0 ? moves
                : [.. moves.Where(m =>
                    ByPerson.Any(p => RecordFormContract.PersonMay(p, m)))]
            : [];

    /// <summary>
    /// Optional. Neither Moves nor PersonMoves reads it, so setting it leaves the transitions
    /// offered from a state unchanged.
    /// </summary>
    public string? ByEvents { get; init; }
}

/// <summary>A status target and its label</summary>
public sealed record RecordFormTransition(string To, string Label);

/// <summary>The parties drawer, as the markup layer decodes it</summary>
public sealed record RecordFormParties(
    IReadOnlyList<RecordFormPartyRole> Roles,
    RecordFormOptions Organization, RecordFormOptions Contact,
    IReadOnlyList<RecordFormCardField> CardFields,
    IReadOnlyDictionary<string, string>? Writes
)
{
    /// <summary>The placeholder shown when there are no parties</summary>
    public string? EmptyState { get; init; }

    /// <summary>The drawer's read-only note</summary>
    public string? ReadOnlyNote { get; init; }
}
