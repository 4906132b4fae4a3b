/*
 * Asks before removing a trigger, and lists the pipelines that trigger starts. The confirm button
 * hands ConfirmAsync to the shared PendingWork. ConfirmAsync deletes through the trigger service,
 * moves to the scene's dispatcher, raises Deleted and closes. Cancel only closes, so nothing is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.DataFactory.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Triggers;

/// <summary>Confirmation — what is removed, and what stops running because of it.</summary>
public sealed class DeleteTriggerDialog : Dialog
{
    private readonly TriggerService _service;
    private readonly PendingWork _pending;
    private readonly TriggerSummary _trigger;

    /// <summary>Called after the trigger has been removed.</summary>
    public event Action<TriggerSummary>? Deleted;

    public Button ConfirmButton { get; }
    public Button CancelButton { get; }

    public DeleteTriggerDialog(TriggerService service, PendingWork pending, TriggerSummary trigger)
    {
        _service = service;
        _pending = pending;
        _trigger = trigger;

        Width = 440;
        Title = "Delete trigger";
        Content = new Body(trigger);

        CancelButton = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        CancelButton.Clicked += Close;
        Buttons.Add(CancelButton);

        ConfirmButton = new Button { Text = "Delete trigger", Variant = ButtonVariant.Secondary };
        // The click handler returns at once. The running task is handed to PendingWork rather than
        // awaited here.
        ConfirmButton.Clicked += () => _pending.Track(ConfirmAsync());
        Buttons.Add(ConfirmButton);
    }

    public async Task ConfirmAsync(CancellationToken ct = default)
    {
        // If the delete throws, the lines below never run: Deleted is not raised and the dialog
        // stays open.
        await _service.DeleteAsync(_trigger.Id, ct);
        await FrameSwitch.SwitchTo(Scene?.Dispatcher);
        Deleted?.Invoke(_trigger);
        Close();
    }

    private sealed class Body : Panel, IDialogContent
    {
        private readonly List<TextBlock> _lines = new List<TextBlock>();

        public Body(TriggerSummary trigger)
        {
            Line(trigger.Id + " will be removed.");
            // With Pipelines ["load", "ledger"] this reads "It starts load, ledger, which will
            // stop running on a schedule."
            Line(trigger.Pipelines.Count == 0
                ? "Nothing is started by it."
                : "It starts " + string.Join(", ", trigger.Pipelines) + ", which will stop running on a schedule.");
        }

        /// <summary>
        /// The constructor always adds two lines, so this is 40. That matches the two 20-point rows
        /// Layout stacks.
        /// </summary>
        public float PreferredHeight => _lines.Count * 20f;

        public override void Layout()
        {
            var y = Bounds.Top;
            foreach (var line in _lines)
            {
                line.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, 20));
                y += 20;
            }
            base.Layout();
        }

        private void Line(string text)
        {
            var line = new TextBlock { FontSize = 12.5f, Text = text };
            _lines.Add(line);
            Children.Add(line);
        }
    }
}
