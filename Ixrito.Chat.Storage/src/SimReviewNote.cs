namespace Ixrito.Chat.Storage;

/// <summary>
/// One note a reviewer left on a simulation run: when, by whom, in what role, what they wrote,
/// and — where the note is of a kind that asks something — its kind and the question.
/// </summary>
public sealed record SimReviewNote(DateTime At, string By, string Role, string Text, string? Kind, string? Question);
