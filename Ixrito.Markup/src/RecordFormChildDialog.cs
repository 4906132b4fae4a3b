namespace Ixrito.Markup;

/// <summary>
/// The row's full child-record editor presentation: a modal dialog whose <see cref="Title"/> is the
/// dialog's text and whose <see cref="Form"/> is a whole-child contract — the same field runtime the
/// record form uses, bound to the selected child row instead of the owning record.
/// </summary>
/// <param name="Title">The dialog text (e.g. <c>New {label} …</c>).</param>
/// <param name="Form">The child form: field sections + Save.</param>
public sealed record RecordFormChildDialog(string Title, RecordFormContract Form);
