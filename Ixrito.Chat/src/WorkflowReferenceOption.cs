namespace Ixrito.Chat;

/// <summary>
/// One choice for a step's <b>target</b> field — the <c>id</c> the <c>Execute routine</c> step should call, labelled with the
/// routine's name. Offered only in the step inspector (for an inline step, or a reference with no id of its own yet), not as a
/// field a user writes.
/// </summary>
public sealed record WorkflowReferenceOption(string Id, string Label);
