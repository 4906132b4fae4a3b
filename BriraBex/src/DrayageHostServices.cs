using Ixrito;
using Ixrito.Accounting.Application.Hosting;

namespace BriraBex;

/// <summary>
/// The running shell behind the accounting modules' launch contract.
/// </summary>
/// <remarks>
/// Attached once, to one shell. An un-attached host stays inert rather than guessing a target.
/// </remarks>
public sealed class DrayageHostServices :
    IAccountingHostServices
{
    private StatusBar? _status;

    /// <summary>The window's scene; <c>null</c> until attached.</summary>
    public UiScene? Scene { get; private set; }

    /// <summary>Attach the shell every request here notifies into; must happen once, first.</summary>
    public void Attach(StatusBar status, UiScene scene)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(scene);
        // The status bar alone marks attachment, so a second Attach is refused even when it names
        // the same shell.
        if (_status is not null)
        {
            // A second host would silently take over every module's notices.
            throw new InvalidOperationException("the host chrome is already attached; a second host would silently take over every module's notices.");
        }
        _status = status;
        Scene = scene;
    }

    /// <summary>The most recent notice text; <c>null</c> before any module reports.</summary>
    public string? LastNotice { get; private set; }

    /// <inheritdoc />
    public void SetStatus(string text)
    {
        if (_status is not null)
        {
            // A null text clears the bar rather than passing null into the control.
            _status.Text = text ?? string.Empty;
        }
    }

    /// <inheritdoc />
    public void Notify(string message, AccountingNoticeSeverity severity)
    {
        // Recorded even when un-attached, so the last notice stays readable with no scene to show
        // it on.
        LastNotice = message;
        var level = severity switch
        {
            AccountingNoticeSeverity.Success => InfoBarSeverity.Success,
            AccountingNoticeSeverity.Warning => InfoBarSeverity.Warning,
            AccountingNoticeSeverity.Error => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Info,
        };
        // An un-attached host has no scene to show a toast on.
        if (Scene is not null)
        {
            Toast.Show(Scene, message, severity: level);
        }
    }

    /// <inheritdoc />
    public Task<bool> ConfirmAsync(string title, string body, string confirmLabel, CancellationToken ct)
    {
        // An unrendered scene has nowhere to ask, so the ask declines rather than guesses at a question's answer.
        if (Scene is null)
        {
            return Task.FromResult(false);
        }
        // Continuations run asynchronously so a caller's await does not resume inside the message
        // box's callback.
        var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Button index 0 is the confirm label, so only that choice answers true; Cancel and any
        // other index answer false.
        MessageBox.Show(Scene, title, body, result => answered.TrySetResult(result == 0), [confirmLabel, "Cancel"]);
        if (ct.CanBeCanceled)
        {
            // Cancellation answers false; TrySetResult lets whichever of the click or the cancel
            // comes first win, and the later one is ignored.
            ct.Register(() => answered.TrySetResult(false));
        }
        return answered.Task;
    }
}
