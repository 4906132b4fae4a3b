using System.Threading;
using System.Threading.Tasks;
using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// Runs the pipeline a request walks through: select, suppression-check, render, stamp and log, then attempt on
/// every channel in the plan.
/// </summary>
public interface IMessageDispatcher
{
    /// <summary>Dispatch one request.</summary>
    Task<Message> DispatchAsync(OutgoingMessage message, CancellationToken ct = default);
}
