using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Communications.Application.Messages;

/// <summary>Recorded inbound replies.</summary>
public interface IReplyStore
{
    /// <summary>Record one reply.</summary>
    Task RecordAsync(Reply reply, CancellationToken ct = default);

    /// <summary>Replies, capped so a large history cannot blow the response out, narrowed to one module when named.</summary>
    Task<IReadOnlyList<Reply>> ListAsync(string? module = null, int take = 100, CancellationToken ct = default);
}
