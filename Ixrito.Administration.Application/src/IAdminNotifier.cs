/*
 * Sends an AdminNotice asynchronously; IsBound reports whether the notifier is bound.
 */
namespace Ixrito.Administration.Application;

public interface IAdminNotifier
{
    bool IsBound { get; }

    Task NotifyAsync(AdminNotice notice, CancellationToken ct = default);
}
