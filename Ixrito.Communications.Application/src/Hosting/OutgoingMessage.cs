using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// What a module asks the host to deliver: a resolved recipient, already-rendered
/// parts and the purpose tag. It is the whole contract between a module and the
/// shared pipeline — a module knows nothing about channels, throttling, retries
/// or the mail server.
/// </summary>
/// <remarks>
/// The recipient is handed over as data, not re-looked-up: resolving who an
/// account belongs to (their language, seat and tenant) needs the auth host's
/// repositories, and a library has no business reaching into that host. The
/// consuming hosts do that resolution and hand the pipeline something concrete.
/// </remarks>
public sealed record OutgoingMessage(
    string Module,
    Recipient To,
    string Subject,
    string Body,
    string? ReturnPathTag = null,
    string? ChannelId = null);
