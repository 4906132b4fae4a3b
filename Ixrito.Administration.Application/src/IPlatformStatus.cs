/*
 * Exposes the platform address and reads the signed-in account and the edition, each as a
 * PlatformAnswer.
 */
namespace Ixrito.Administration.Application;

public interface IPlatformStatus
{
    string Address { get; }

    Task<PlatformAnswer<SignedInAccount>> ReadAccountAsync(CancellationToken ct = default);

    Task<PlatformAnswer<AdministrationEdition>> ReadEditionAsync(CancellationToken ct = default);
}
