namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// The message log read side — the page of accepted messages to show and to
/// export.
/// </summary>
public sealed class MessageLogService(IMessageStore messages)
{
    /// <summary>How many log entries the page shows.</summary>
    public const int PageSize = 200;

    /// <summary>The log page the filter describes. A null
    /// <paramref name="state"/> is every state; a blank
    /// <paramref name="search"/> is no search.</summary>
    public Task<IReadOnlyList<Message>> RosterAsync(MessageState? state, string? search, CancellationToken ct = default) =>
        messages.ListAsync(
            new MessageQuery(state, null, string.IsNullOrWhiteSpace(search) ? null : search.Trim(), PageSize),
            ct);

    /// <summary>Writes the same page as a CSV file.</summary>
    public async Task<int> ExportAsync(
        MessageState? state,
        string? search,
        TextWriter writer,
        CancellationToken ct = default) =>
        await MessageLogCsv.WriteAsync(await RosterAsync(state, search, ct).ConfigureAwait(false), writer, ct)
            .ConfigureAwait(false);
}
