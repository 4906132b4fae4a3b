namespace Ixrito.Markup;

/// <summary>
/// One <c>.form.json</c> problem, with the JSON path it points at.
/// </summary>
public sealed record FormProblem(string Code, string Where, string Message);
