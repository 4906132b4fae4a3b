namespace Ixrito.Markup.Logic;

/// <summary>The outcome of a connector call: success flag, status, body and error.</summary>
public sealed record ConnectorResponse(bool Ok, int Status, string? Body, string? Error);
