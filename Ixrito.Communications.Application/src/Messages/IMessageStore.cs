using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Communications.Application.Reporting;

namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// Where messages and their delivery lines are recorded so that nothing is lost when the process dies and so the
/// records can be read back for a dashboard. Persistence sits behind this seam, so the same service code runs
/// against an in-memory store in a test and a database in the host without either knowing which it has.
/// </summary>
public interface IMessageStore
{
    /// <summary>Accept a message as it arrives, before any delivery is attempted, so a crash mid-send still leaves a record.</summary>
    Task AcceptAsync(Message message, CancellationToken ct = default);

    /// <summary>Overwrite what is known of a message, which is how a retry moves it on.</summary>
    Task UpdateAsync(Message message, CancellationToken ct = default);

    /// <summary>Record one delivery line against a message.</summary>
    Task AddAttemptAsync(Attempt attempt, CancellationToken ct = default);

    /// <summary>Messages matching the query.</summary>
    Task<IReadOnlyList<Message>> ListAsync(MessageQuery query, CancellationToken ct = default);

    /// <summary>One message, or <c>null</c> when no message has that id.</summary>
    Task<Message?> GetAsync(string id, CancellationToken ct = default);

    /// <summary>The attempts against the named message.</summary>
    Task<IReadOnlyList<Attempt>> AttemptsAsync(string messageId, CancellationToken ct = default);

    /// <summary>Outcomes grouped per module since the given time.</summary>
    Task<IReadOnlyList<ModuleReport>> ReportAsync(DateTimeOffset since, CancellationToken ct = default);

    /// <summary>
    /// Queued messages whose next retry has come due at <paramref name="asOf"/>, capped so one pass cannot
    /// monopolise the worker.
    /// </summary>
    Task<IReadOnlyList<Message>> DueAsync(DateTimeOffset asOf, int take = 50, CancellationToken ct = default);

    /// <summary>Record an address as do-not-send.</summary>
    Task SuppressAsync(Suppression suppression, CancellationToken ct = default);

    /// <summary>Whether an address is on the list, the single fact the pipeline consults before it sends anything.</summary>
    Task<bool> IsSuppressedAsync(string address, CancellationToken ct = default);

    /// <summary>Current suppressions, capped so a large list cannot blow the response out.</summary>
    Task<IReadOnlyList<Suppression>> SuppressionsAsync(int take = 200, CancellationToken ct = default);
}
