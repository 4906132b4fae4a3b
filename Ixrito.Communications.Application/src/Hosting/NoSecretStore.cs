using Ixrito.Communications.Application.Channels;

namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// The store a host with no encryption configured gets. It holds nothing, resolves
/// nothing, and refuses to store anything rather than quietly keeping a credential
/// where it can be read back. The dashboard still works — with no connections to
/// connect with.
/// </summary>
public sealed class NoSecretStore : ISecretStore
{
    /// <summary>
    /// Nothing is ever stored here, so every reference resolves to null; callers must treat that as
    /// "no credential".
    /// </summary>
    public Task<string?> ResolveAsync(SecretRef reference, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Not async, so the exception is thrown at the call itself rather than from an awaited task.
    /// </summary>
    public Task<SecretRef> StoreAsync(string ownerId, string value, CancellationToken ct = default) =>
        throw new NotSupportedException(
            "This host has no secret store, so it cannot hold a credential. "
            + "Supply an ISecretStore before configuring a connection.");
}
