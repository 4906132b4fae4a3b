/*
 * Asks the user to confirm deleting one pipeline, and refuses when the service reports a reason
 * against it. The constructor asks PipelineService.CanDelete once, and the answer shapes the whole
 * dialog: the Body shows the refusal in an error bar, and the confirm button is built only when
 * there is no refusal. Confirming hands ConfirmAsync to PendingWork, which deletes through the
 * service, raises Deleted and closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.DataFactory.Application.Pipelines;
using SkiaSharp;

namespace Ixrito.DataFactory.Pipelines;

/// <summary>
/// The confirmation for deleting a pipeline: its name and two lines of fact, then the refusal when
/// deleting is not allowed.
/// </summary>
public sealed class DeletePipelineDialog : Dialog
{
    private readonly PipelineService _service;
    private readonly Ixrito.Application.PendingWork _pending;
    private readonly PipelineSummary _pipeline;
    /// <summary>
    /// Built once in the constructor from the pipeline, the run count and the refusal; nothing
    /// later changes its text.
    /// </summary>
    private readonly Body _body;

    /// <summary>The deletion landed.</summary>
    public event Action<PipelineSummary>? Deleted;

    public Button ConfirmButton { get; }
    public Button CancelButton { get; }

    /// <summary>What stands between the click and a deletion — <c>null</c> when confirming is allowed.</summary>
    public string? Refusal { get; }

    public DeletePipelineDialog(PipelineService service, Ixrito.Application.PendingWork pending,
        PipelineSummary pipeline, int runCount)
    {
        _service = service;
        _pending = pending;
        _pipeline = pipeline;
        // A null result from CanDelete and a result with a null Reason both count as no refusal.
        Refusal = service.CanDelete(pipeline)?.Reason;
        _body = new Body(pipeline, runCount, Refusal);

        Width = 440;
        Title = "Delete pipeline";
        Content = _body;
        CancelButton = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        CancelButton.Clicked += Close;
        Buttons.Add(CancelButton);
        // With a refusal there is no confirm button, so Cancel is the only way out.
        if (Refusal is null)
        {
            ConfirmButton = new Button { Text = "Delete pipeline", Variant = ButtonVariant.Secondary };
            // The task goes to PendingWork rather than being awaited in the click handler.
            ConfirmButton.Clicked += () => _pending.Track(ConfirmAsync());
            Buttons.Add(ConfirmButton);
        }
    }

    /// <summary>Delete the pipeline, then close.</summary>
    public async Task ConfirmAsync(CancellationToken ct = default)
    {
        // If the delete throws, Deleted is never raised and the dialog stays open.
        await _service.DeleteAsync(_pipeline, ct).ConfigureAwait(true);
        await FrameSwitch.SwitchTo(Scene?.Dispatcher);
        // Raised after the switch to the scene's dispatcher, so handlers run after the service has
        // finished deleting.
        Deleted?.Invoke(_pipeline);
        Close();
    }

    /// <summary>Two lines of fact, then the refusal when there is one.</summary>
    private sealed class Body : Panel, IDialogContent
    {
        /// <summary>
        /// Every fact line gets a fixed 20-unit row, and the error bar sits 8 below the last line.
        /// </summary>
        private const float LineH = 20;
        private const float Gap = 8;

        private readonly List<TextBlock> _lines = new();
        private readonly InfoBar? _error;

        public Body(PipelineSummary pipeline, int runCount, string? refusal)
        {
            // For example, runCount 0 gives "… It has never run." and runCount 3 gives "… and its
            // 3 runs will be removed."
            Add(runCount == 0
                ? $"{pipeline.Id} will be removed. It has never run."
                : $"{pipeline.Id} and its {Runs(runCount)} will be removed.");
            Add("Run history, the flow and its trigger are lost. This cannot be undone.");
            if (refusal is not null)
            {
                _error = new InfoBar
                {
                    Severity = InfoBarSeverity.Error,
                    Title = "Its trigger is still enabled",
                    Message = refusal,
                    IsClosable = false,
                    WrapMessage = true,
                };
                Children.Add(_error);
            }
        }

        /// <summary>
        /// One takes the singular ("1 run"); every other count takes the plural, zero included,
        /// though zero never reaches here.
        /// </summary>
        private static string Runs(int count) => count == 1 ? "1 run" : $"{count} runs";

        /// <summary>
        /// For example, with two lines and no refusal this is 2 × 20 = 40; with a refusal it is 40
        /// + 8 + the bar's measured height.
        /// </summary>
        public float PreferredHeight => _lines.Count * LineH + (_error is null ? 0 : Gap + ErrorHeight);

        private float ErrorHeight => _error?.MeasuredHeight(BodyWidth) ?? 0;
        /// <summary>
        /// Before the first arrange, Bounds.Width is 0, so the bar is measured at 408 instead.
        /// </summary>
        private float BodyWidth => Bounds.Width > 0 ? Bounds.Width : 408;

        public override void Layout()
        {
            var y = Bounds.Top;
            foreach (var line in _lines)
            {
                line.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, LineH));
                y += LineH;
            }
            // Starts one Gap below the last line and uses the same measured height that
            // PreferredHeight counted.
            _error?.Arrange(SKRect.Create(Bounds.Left, y + Gap, Bounds.Width, ErrorHeight));
            base.Layout();
        }

        private void Add(string text)
        {
            var line = new TextBlock { FontSize = 12.5f, Text = text };
            _lines.Add(line);
            Children.Add(line);
        }
    }
}
