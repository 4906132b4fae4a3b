using System.Collections.Generic;
using SkiaSharp;
namespace Ixrito;

/// <summary>
/// The indeterminate busy state for an exchange that happens entirely off
/// the draw thread (<c>HostAction.RunOff</c>): a modal card with a spinner
/// and, optionally, a line of text — there is no percentage to report
/// because the work has no stages the UI can read.
///
/// Marshaling contract: <see cref="Show"/> and <see cref="Hide"/> must
/// be called on the UI thread. The expected shape is a pair of centralized
/// helper calls wrapped around the request —
/// <c>Busy.Show(scene)</c>, <c>RunOff(work)</c> whose
/// cleanup calls <c>Busy.Hide(scene)</c> (directly, or as the
/// cleanup's hop onto the UI thread) — so an exception or a
/// late reply always leaves the state removed.
///
/// At most one busy state per scene: nested or overlapping exchanges
/// share it (both are no-ops while one is shown), which keeps a completion
/// that fires while an error dialog is open from tearing that dialog
/// down.
/// </summary>
public static class Busy
{
    /// <summary>
    /// One entry per scene; touched only from the UI thread, per the contract above.
    /// </summary>
    private static readonly Dictionary<UiScene, BusyView> Active = new();

    /// <summary>Put the busy state up, if it isn't already.</summary>
    public static void Show(UiScene scene, string? message = null)
    {
        // While one is up, a further Show is ignored, including its message.
        if (Active.ContainsKey(scene)) return;
        var view = new BusyView(message);
        Active[scene] = view;
        // The entry is dropped by the dialog's close callback, not by Hide, so closing the dialog
        // any other way also clears it.
        scene.ShowDialog(view, () => Active.Remove(scene));
    }

    /// <summary>Take the busy state down, if it's up.</summary>
    public static void Hide(UiScene scene)
    {
        // A no-op when nothing is shown; removal happens through the close callback registered in
        // Show.
        if (Active.TryGetValue(scene, out var view)) scene.CloseDialog(view);
    }

    /// <summary>The modal busy card: a centered surface with a spinner and an optional message.</summary>
    private sealed class BusyView : UiElement
    {
        private readonly string? _message;
        private readonly ProgressRing _ring;

        public BusyView(string? message)
        {
            _message = message;
            _ring = new ProgressRing { Thickness = 4f };
            Children.Add(_ring);
        }

        public override void Layout()
        {
            // Centres on the scene root when there is one, otherwise on its own bounds.
            SKRect area = Scene?.Root?.Bounds ?? Bounds;
            const float Width = 240f, Height = 110f;
            // No message ⇒ the card narrows to the spinner.
            float w = _message is null ? 96f : Width;
            Place(SKRect.Create(area.MidX - w / 2, area.MidY - Height / 2, w, Height));
            // A 48px spinner, 16 below the top, ends 64 down a 110-high card; the message baseline
            // sits at 90.
            _ring.ArrangeExact(SKRect.Create(Bounds.MidX - 24, Bounds.Top + 16, 48, 48));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            ThemeData theme = Theme.Current;
            Elevation.DrawShadow(canvas, Bounds, theme.CornerRadius.Large, theme.Shadow.Dialog);
            using var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true };
            canvas.DrawRoundRect(Bounds, theme.CornerRadius.Large, theme.CornerRadius.Large, fill);

            if (_message is { Length: > 0 })
            {
                using SKFont font = theme.Typography.Font(13.5f);
                using var paint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
                // The message sits under the top-anchored spinner.
                canvas.DrawText(_message, Bounds.MidX, Bounds.Bottom - 20f,
                    SKTextAlign.Center, font, paint);
            }
        }
    }
}
