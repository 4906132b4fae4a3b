using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// Where channels are defined and their live status is kept. Persistence sits behind this so the same service code
/// runs against a database here and in a test against memory.
/// </summary>
public interface IChannelStore
{
    /// <summary>All configured channels.</summary>
    Task<IReadOnlyList<Channel>> ListAsync(CancellationToken ct = default);

    /// <summary>A channel by its unique name.</summary>
    Task<Channel?> GetAsync(string id, CancellationToken ct = default);

    /// <summary>Add a channel, or replace it when one already has the name. Connection status is not touched here.</summary>
    Task SaveAsync(Channel channel, CancellationToken ct = default);

    /// <summary>Live status for a channel, or <c>null</c> when it has never been probed.</summary>
    Task<ChannelConnection?> ConnectionAsync(string channelId, CancellationToken ct = default);

    /// <summary>Record a probe outcome, overwriting any earlier one.</summary>
    Task SaveConnectionAsync(ChannelConnection connection, CancellationToken ct = default);
}
