using System.Globalization;

namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// Renders message history as CSV: one header line and a row per message, RFC 4180
/// quoted, values spreadsheets cannot re-read as formulas neutralised, invariant
/// dates so the file is stable wherever it is read.
/// </summary>
/// <remarks>
/// It takes any sequence rather than a query so the caller picks the rows.
/// Records are never changed; this only reads them.
/// </remarks>
public static class MessageLogCsv
{
    /// <summary>The column headers, in export order.</summary>
    public static IReadOnlyList<string> Columns { get; } =
    [
        "Id", "Accepted", "Module", "Channel", "To", "Name", "Subject",
        "State", "Attempts", "Resolved", "Latency ms", "Last response",
    ];

    /// <summary>
    /// Writes <paramref name="messages"/> as CSV, returning how many rows were written.
    /// </summary>
    public static async Task<int> WriteAsync(
        IEnumerable<Message> messages, TextWriter writer, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(writer);

        await writer.WriteLineAsync(string.Join(",", Columns.Select(Field))).ConfigureAwait(false);
        var count = 0;

        foreach (var message in messages)
        {
            // Cancellation is checked per row, so rows already written stay in the writer.
            ct.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(string.Join(",", Row(message).Select(Field)))
                .ConfigureAwait(false);
            count++;
        }

        // Flushing here means the caller sees every row before the count is returned.
        await writer.FlushAsync(ct).ConfigureAwait(false);
        return count;
    }

    private static IEnumerable<string> Row(Message m) =>
    [
        m.Id,
        Stamp(m.AcceptedAt),
        m.Module,
        m.ChannelId,
        m.To.Address,
        m.To.Name ?? "",
        m.Subject,
        m.State.ToString(),
        m.Attempts.ToString(CultureInfo.InvariantCulture),
        m.ResolvedAt is { } r ? Stamp(r) : "",
        m.Latency is { } d ? ((long)d.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) : "",
        m.LastResponse ?? "",
    ];

    /// <summary>
    /// Every time is converted to UTC with a fixed pattern. An offset of +02:00 at 10:00 becomes
    /// 08:00Z, so the file reads the same under any culture.
    /// </summary>
    private static string Stamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    internal static string Field(string value)
    {
        // A cell that opens with one of these is executed as a formula when the file
        // is opened in Excel or Sheets — and these values come from addresses and
        // responses somebody else typed.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@')
        {
            // The leading apostrophe makes the spreadsheet read the cell as text. It is added
            // before quoting so that it sits inside any quotes.
            value = "'" + value;
        }

        // Quoting is needed only when a separator, quote or line break would otherwise split the
        // cell or the row. A value without them, including an empty one, is written bare.
        if (value.IndexOfAny([',', '"', '\n', '\r']) < 0)
        {
            return value;
        }

        // Inner quotes are doubled inside the surrounding pair, so a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
