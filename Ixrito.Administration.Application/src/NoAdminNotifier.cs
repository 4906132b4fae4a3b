namespace Ixrito.Administration.Application;

/// <summary>No notifier bound: there is nowhere to deliver, so a notice is refused rather than dropped.</summary>
public sealed class NoAdminNotifier : IAdminNotifier
{
    public bool IsBound => false;

    public Task NotifyAsync(AdminNotice notice, CancellationToken ct = default) =>
        Task.FromException(new InvalidOperationException($"No notifier is bound; '{notice.Subject}' has nowhere to go."));
}
