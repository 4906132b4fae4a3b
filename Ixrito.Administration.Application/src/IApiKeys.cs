/*
 * Manages channel keys, which can be minted, rotated, revoked and given a webhook, and lists
 * service keys per environment.
 */
namespace Ixrito.Administration.Application;

public interface IApiKeys
{
    Task<PlatformAnswer<IReadOnlyList<ChannelKey>>> ListChannelKeysAsync(CancellationToken ct = default);
    /// <summary>
    /// Minting and rotating both return an IssuedKey, while listing returns ChannelKey records.
    /// </summary>
    Task<PlatformAnswer<IssuedKey>> MintChannelKeyAsync(string customer, IReadOnlyList<string> productIds, string? notifyWebhookUrl, CancellationToken ct = default);
    Task<PlatformAnswer<IssuedKey>> RotateChannelKeyAsync(string keyId, CancellationToken ct = default);
    Task<PlatformAnswer<Done>> RevokeChannelKeyAsync(string keyId, CancellationToken ct = default);
    /// <summary>
    /// url is nullable, so a call can pass no webhook address.
    /// </summary>
    Task<PlatformAnswer<Done>> SetChannelKeyWebhookAsync(string keyId, string? url, CancellationToken ct = default);
    Task<PlatformAnswer<IReadOnlyList<ServiceKey>>> ListServiceKeysAsync(string environmentId, CancellationToken ct = default);
}
