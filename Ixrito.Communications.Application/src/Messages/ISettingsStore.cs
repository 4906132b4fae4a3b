using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Communications.Application.Messages;

/// <summary>Where the operator controls are kept, as a single document for the deployment.</summary>
public interface ISettingsStore
{
    /// <summary>The stored settings.</summary>
    Task<CommunicationsSettings> GetAsync(CancellationToken ct = default);

    /// <summary>Overwrite the stored settings.</summary>
    Task SaveAsync(CommunicationsSettings settings, CancellationToken ct = default);
}
