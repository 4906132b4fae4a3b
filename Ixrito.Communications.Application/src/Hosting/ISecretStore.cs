using System.Threading;
using System.Threading.Tasks;
using Ixrito.Communications.Application.Channels;

namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// Where channel secrets live so that no credential ever sits in the configuration store itself. Splitting this from
/// plain settings is what keeps a dump of the channel table from being a dump of every password behind it.
/// </summary>
public interface ISecretStore
{
    /// <summary>The secret a reference points at, or <c>null</c> when it does not resolve.</summary>
    Task<string?> ResolveAsync(SecretRef reference, CancellationToken ct = default);

    /// <summary>Store a secret against an owner and return the reference that points at it.</summary>
    Task<SecretRef> StoreAsync(string ownerId, string value, CancellationToken ct = default);
}
