/*
 * Two positional records hold connector configuration fields and an invocation's status, success
 * flag, body and error.
 */
namespace Ixrito.Platform.Client;

public sealed record ConnectorConfigInfo(
    bool Configured,
    string? BaseUrl,
    string? AuthHeaderName);

public sealed record ConnectorInvokeResult(
    int Status,
    bool Ok,
    string? Body,
    string? Error);
