using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

internal static class ScrollBarMath
{
    /// <summary>
    /// The vertical thumb band as (top, length). An unscrollable track (content
    /// ≤ viewport) fills its whole band. Region-normalized: never a right/bottom.
    /// </summary>
    public static (float Top, float Length) Thumb(float trackStart, float trackLength,
        float viewport, float content, float offset, float minThumb = 24f)
    {
        // Also covers an empty or negative track, so the length returned is never below zero from
        // this branch.
        if (content <= viewport || trackLength <= 0f)
        {
            return (trackStart, trackLength);
        }
        // For example, track 200, viewport 100 and content 400 give max(24, 50) = 50. An offset of
        // 150 out of 300 gives fraction 0.5 and a top of start + 75.
        float length = Math.Max(minThumb, trackLength * viewport / content);
        float maxOffset = content - viewport;
        float fraction = maxOffset > 0f ? Math.Clamp(offset / maxOffset, 0f, 1f) : 0f;
        return (trackStart + fraction * (trackLength - length), length);
    }

    /// <summary>
    /// Invert the thumb map: where a pointer at <paramref name="thumbStart"/>
    /// (the grabbed point on the thumb) should put the content offset. This is
    /// the exact inverse of <see cref="Thumb"/>, so dragging never drifts.
    /// </summary>
    public static float OffsetFromThumbStart(float thumbStart, float trackStart,
        float trackLength, float thumbLength, float maxOffset)
    {
        float travel = trackLength - thumbLength;
        if (travel <= 0f)
        {
            return 0f;
        }
        // Inverse of the example above: start + 75 over a travel of 150 gives 0.5 × 300 = 150. No
        // travel gives 0.
        return Math.Clamp((thumbStart - trackStart) / travel, 0f, 1f) * maxOffset;
    }
}

/// <summary>
/// A scrollable region that holds a single content element, with a draggable
/// scrollbar on its right edge and a mouse-wheel speed you set in one place.
/// Content bigger than the viewport scrolls; otherwise it sits pinned to the top.
///
/// Host it like any other full-area element (e.g. as the <see cref="Window"/>
/// root). Interactive children inside scroll correctly, since dispatch walks the
/// children with this view's live offset.
/// </summary>
public class ScrollView : Panel
{
    /// <summary>The single element this view scrolls.</summary>
    [Description("The single element scrolled by this view; its Bounds height is the content extent.")]
    public UiElement? Content
    {
        get => _content;
        // Replacing the content resets the scroll to the top and makes it the only child.
        set { _content = value; _offset = 0f; Children.Clear(); if (value is not null) { Children.Add(value); } }
    }

    /// <summary>Scroll distance in logical pixels per wheel step.</summary>
    [Description("Scroll distance in logical pixels per wheel step.")]
    public float ScrollSpeed { get; set; } = 40f;

    /// <summary>Space reserved at the right edge so content doesn't sit under the scrollbar lane (0 = content spans the full width).</summary>
    [Description("Space reserved at the right edge so content doesn't sit under the scrollbar lane (0 = content spans the full width).")]
    public float ContentInsetRight { get; set; }

    /// <summary>
    /// Arrange the content at least viewport-tall, so content that fills its
    /// slot never collapses to zero inside the scroll view. Off by default.
    /// </summary>
    [Description("Arrange the content at least viewport-tall, so content that fills its slot never collapses to zero inside the scroll view. Off by default.")]
    public bool FillViewport { get; set; }

    /// <summary>Current vertical scroll offset in logical pixels; clamped during layout.</summary>
    [Description("Current vertical scroll offset in logical pixels; clamped during layout.")]
    public float ScrollOffset
    {
        get => _offset;
        // Only negatives are clamped here; the upper bound is applied in Layout.
        set => _offset = Math.Max(0f, value);
    }

    /// <summary>
    /// Scroll the minimum distance so <paramref name="rect"/> (content
    /// coordinates) is fully inside the viewport. Press handlers that reorder
    /// content use this to keep what they just hit under the pointer.
    /// </summary>
    public void ScrollIntoView(SKRect rect)
    {
        if (rect.Bottom > Bounds.Bottom)
        {
            _offset += rect.Bottom - Bounds.Bottom;
        }
        // Checked after the bottom, so a rect taller than the viewport ends with its top showing.
        if (rect.Top < Bounds.Top)
        {
            _offset -= Bounds.Top - rect.Top;
        }
        _offset = Math.Clamp(_offset, 0f, MaxOffset);
    }

    private const float BarRegionWidth = 14f; // Wide scroll target that snaps to the thumb.
    private const float ThumbWidth = 5f;      // Drawn thumb.
    private const float TrackInset = 4f;      // Top/bottom inset.
    private const float MinThumbHeight = 24f; // Thumb never shrinks below this.

    private float _offset;
    private UiElement? _content;
    private bool _draggingThumb;
    private float _dragGrabOffset; // Pointer offset from the thumb's top while dragging.

    private float MaxOffset
    {
        get
        {
            var content = _content;
            if (content is null)
            {
                return 0f;
            }
            // Uses the content's current Bounds height. Content shorter than the viewport gives 0,
            // which turns off the scrollbar, its hit lane and the wheel.
            return Math.Max(0f, content.Bounds.Height - Bounds.Height);
        }
    }

    private bool IsScrollable => MaxOffset > 0f;

    public override void Layout()
    {
        // Place the content at its natural height, shifted up by the offset.
        var content = _content;
        if (content is not null)
        {
            // Round the offset to a device pixel so a fractional put-back
            // (ScrollIntoView's total pass-back maths) can't leave content a
            // fraction shy of MaxOffset — a phantom 0.0015px "scroll" that paints
            // a blank band and stops the newest end aligning with the panel.
            _offset = MathF.Round(Math.Clamp(_offset, 0f, MaxOffset));
            // Fill the viewport's height too when opted in, so content that
            // grows to fill its slot (a ListView under a filling StackPanel)
            // never collapses to zero inside the scroll view.
            float contentHeight = FillViewport
                ? Math.Max(content.Bounds.Height, Bounds.Height)
                : content.Bounds.Height;
            // The content is narrowed by the inset, never below zero, and its top sits above the
            // viewport by the offset.
            content.Arrange(SKRect.Create(
                Bounds.Left, Bounds.Top - _offset,
                Math.Max(0f, Bounds.Width - ContentInsetRight),
                contentHeight));
        }
        base.Layout();
    }

    public override void Draw(SKCanvas canvas)
    {
        // Only a view empty in both directions skips drawing; a zero height
        // alone still draws.
        if ((Bounds.Width <= 0f && Bounds.Height <= 0f) || !IsVisible)
        {
            return;
        }
        // The view's own background is drawn before the clip; only children are clipped.
        OnDraw(canvas);

        // Clip content to the viewport while drawing it so a child at a lower
        // Rank (drawn after this base pass, e.g. a drop-down list) can't paint
        // over the scrollbar. Container children are hit-tested here, not
        // independently full-area like a Window root.
        canvas.Save();
        if (CornerRadius > 0f)
        {
            canvas.ClipRoundRect(new SKRoundRect(Bounds, CornerRadius, CornerRadius), antialias: true);
        }
        else
        {
            canvas.ClipRect(Bounds);
        }
        foreach (var child in Children)
        {
            child.Draw(canvas);
        }
        canvas.Restore();

        // Drawn after Restore, so the thumb is never clipped and paints over the content.
        if (IsScrollable)
        {
            using var thumb = new SKPaint
            {
                // Inactive reads Border (reliably distinct from the background
                // across themes, unlike faint ControlHover); dragging borrows the
                // pressed button's TextMuted.
                Color = _draggingThumb ? Theme.Current.Color.TextMuted : Theme.Current.Color.Border,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(ThumbRect(), ThumbWidth / 2f, ThumbWidth / 2f, thumb);
        }
    }

    public override UiElement? FindElementAt(SKPoint point)
    {
        if (!Bounds.Contains(point.X, point.Y))
        {
            return null;
        }
        // The 14px lane captures hits only while scrolling is possible. Otherwise content under it
        // receives them.
        if (IsScrollable && BarRegion().Contains(point.X, point.Y))
        {
            return IsHitTestVisible ? this : null; // Chrome, opt-out with the view.
        }
        return base.FindElementAt(point);
    }

    public override UiElement? FindFocusableAt(SKPoint point)
    {
        // Confines focus-by-point to the viewport, so scrolled-out children can't take focus this
        // way.
        return Bounds.Contains(point.X, point.Y) ? base.FindFocusableAt(point) : null;
    }

    /// <summary>
    /// Scroll by wheel steps; an unscrollable view declines the wheel so it
    /// reaches an outer handler.
    /// </summary>
    protected internal override bool OnScroll(float delta)
    {
        if (!IsScrollable)
        {
            return false;
        }
        OnUserScroll();
        // A positive delta moves toward the top. For example, delta 1 at speed 40 takes 40px off
        // the offset.
        _offset = Math.Clamp(_offset - delta * ScrollSpeed, 0f, MaxOffset);
        return true;
    }

    /// <summary>
    /// A user gesture is about to move what the pointer is over — the point
    /// where kinetic-scroll views stop coasting. Default: nothing.
    /// </summary>
    protected virtual void OnUserScroll()
    {
    }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        if (!IsScrollable || !BarRegion().Contains(e.Position.X, e.Position.Y))
        {
            return;
        }
        var thumb = ThumbRect();
        // Only Y is tested, because the lane check already bounded X to a strip wider than the
        // thumb.
        bool onThumb = e.Position.Y >= thumb.Top && e.Position.Y <= thumb.Bottom;
        if (onThumb)
        {
            OnUserScroll();
            // Grab the thumb where it was pressed so drag tracking has no jump.
            _dragGrabOffset = e.Position.Y - thumb.Top;
        }
        else
        {
            // A track click jumps the thumb under the pointer, and the drag then continues from
            // that point.
            _dragGrabOffset = thumb.Height / 2f; // Click on track: center the thumb at the pointer.
            SetOffsetFromThumbTop(e.Position.Y - _dragGrabOffset);
        }
        _draggingThumb = true; // Stays true; Press tracking routes moves here.
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        if (_draggingThumb && IsPressed)
        {
            SetOffsetFromThumbTop(e.Position.Y - _dragGrabOffset);
        }
    }

    protected internal override void OnPointerUp(PointerEvent e)
    {
        _draggingThumb = false; // Only fires while pressed, so no IsPressed check.
    }

    private void SetOffsetFromThumbTop(float thumbTop)
    {
        OnUserScroll(); // The drag is the user's gesture too.
        float trackTop = Bounds.Top + TrackInset;
        // For example, a 208px view gives a 200px track. With 800px content the thumb is 52px,
        // leaving 148px of travel.
        float trackHeight = Bounds.Height - 2f * TrackInset;
        float thumbHeight = ThumbHeight(trackHeight);
        float travel = trackHeight - thumbHeight;
        // With no travel the offset is left unchanged. The result isn't rounded here; Layout
        // rounds it.
        if (travel <= 0f)
        {
            return;
        }
        float fraction = Math.Clamp((thumbTop - trackTop) / travel, 0f, 1f);
        _offset = fraction * MaxOffset;
    }

    private SKRect BarRegion()
    {
        return SKRect.Create(Bounds.Right - BarRegionWidth, Bounds.Top, BarRegionWidth, Bounds.Height);
    }

    private float ThumbHeight(float trackHeight)
    {
        // Proportional to the visible fraction.
        var content = _content;
        if (content is null)
        {
            return trackHeight;
        }
        return Math.Max(MinThumbHeight, trackHeight * Bounds.Height / content.Bounds.Height);
    }

    private SKRect ThumbRect()
    {
        float trackTop = Bounds.Top + TrackInset;
        float trackHeight = Bounds.Height - 2f * TrackInset;
        float thumbHeight = ThumbHeight(trackHeight);
        float travel = trackHeight - thumbHeight; // Top..bottom travel range.
        float fraction = MaxOffset > 0f ? Math.Clamp(_offset, 0f, MaxOffset) / MaxOffset : 0f;
        // The thumb sits TrackInset in from the right edge, inside the wider hit lane.
        float x = Bounds.Right - TrackInset - ThumbWidth;
        return SKRect.Create(x, trackTop + fraction * travel, ThumbWidth, thumbHeight);
    }
}
