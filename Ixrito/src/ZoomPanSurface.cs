namespace Ixrito;

using System.ComponentModel;
using SkiaSharp;

/// <summary>
/// The editor-geometry base: anything that lays elements out at zoomed/panned positions
/// builds on this, such as the canvas paper or the prefab palette. It owns zoom and pan.
/// Selection belongs to the subclass.
/// <para>
/// It adds two hooks to <see cref="UiElement.Draw"/>: <see cref="DrawContent"/>
/// (in content coordinates, inside the zoom/pan transform) and <see cref="DrawChrome"/>
/// (screen space, topmost — the minimap). Everything else is shared:
/// <list type="bullet">
/// <item>the wheel zooms about the cursor, and Shift-wheel (or a horizontal wheel) pans;</item>
/// <item>a drag that starts on empty space pans, and Shift/Ctrl + drag draws a marquee;</item>
/// <item>grid and snapping belong to the base, so every surface shares them.</item>
/// </list>
/// Hit-testing (<see cref="UiElement.FindElementAt"/>) is overridden here and NOT by
/// subclasses: inner elements are descendants of the surface in the same tree, so a
/// subclass that overrode it to accept its content would make the surface's own pan
/// logic unreachable.
/// </para>
/// </summary>
public abstract class ZoomPanSurface : UiElement
{
    /// <summary>
    /// Pixels of pointer travel before a press is a drag rather than a click. Used by every
    /// pan / drag-into-something decision in this surface and the subclasses — one number.
    /// </summary>
    protected const float DragDeadZone = 3f;

    private const float ZoomEpsilon = 0.0001f;
    private const float WheelZoomRate = 0.1f;
    private const float HorizontalPanRate = 40f;
    private const float MarqueeClickExtent = 4f;
    private const float GridDenseFloor = 6f;
    private const float GridSpacingFloor = 4f;

    /// <summary>The shared default fit margin so both consumers frame identically.</summary>
    protected const float DefaultFitMargin = 80f;

    private float _zoom = 1f;
    private float _minZoom = 0.25f, _maxZoom = 4f;
    private float _fitMargin = DefaultFitMargin;
    private SKPoint _pan;
    private Gesture _gesture = Gesture.None;
    private SKPoint _pressScreen, _panStart;
    private bool _panMoved;
    private SKPoint _marqueeStart, _marqueeEnd;
    private bool _fitPending;
    private SKPoint? _pointerScreen;

    /// <summary>--- the contract ---</summary>
    protected abstract SKRect ContentBounds { get; }
    protected abstract void OnMarqueeCommitted(SKRect box);
    public abstract void ClearSelection();
    protected abstract void DrawContent(SKCanvas canvas);

    /// <summary>Multiplier for Ctrl/Super + scroll-to-zoom.</summary>
    public float ZoomStep { get; set; } = 1.25f;
    [Description("Graph-paper spacing in content pixels; below 4 the grid is not drawn.")]
    public float GridSpacing { get; set; } = 20f;
    [Description("Whether the graph paper is drawn behind the content.")]
    public bool ShowGrid { get; set; } = true;
    /// <summary>Interactive moves snap to this step (prefab drag, sketch drawing — the surface's own UX policy, not the model's).</summary>
    [Description("Interactive moves snap to this step in content pixels; 1 or less disables snapping.")]
    public float SnapUnit { get; set; } = 4f;

    protected ZoomPanSurface()
    {
        IsFocusable = true;
    }

    /// <summary>Canvas zoom, clamped to MinZoom–MaxZoom. Set by the wheel over the canvas or the API.</summary>
    [Description("Canvas zoom, clamped to MinZoom–MaxZoom. Set by the wheel over the canvas or the API.")]
    public float Zoom
    {
        get { return _zoom; }
        set
        {
            float z = Math.Clamp(value, _minZoom, _maxZoom);
            // Near-equal values count as no change, so ZoomChanged fires only when the zoom really
            // moves, including after clamping.
            if (Math.Abs(z - _zoom) < ZoomEpsilon)
                return;
            _zoom = z;
            ZoomChanged?.Invoke(z);
        }
    }

    public float MinZoom
    {
        get { return _minZoom; }
        // Raising MinZoom pushes MaxZoom up with it so the range never inverts. Re-assigning Zoom
        // re-clamps the current value and raises ZoomChanged if the clamp moved it.
        set { _minZoom = Math.Max(0.01f, value); _maxZoom = Math.Max(_maxZoom, _minZoom); Zoom = _zoom; }
    }

    public float MaxZoom
    {
        get { return _maxZoom; }
        // MaxZoom can never drop below MinZoom; a lower value is raised to MinZoom.
        set { _maxZoom = Math.Max(_minZoom, value); Zoom = _zoom; }
    }

    [Description("Raised when Zoom changes (wheel, buttons, API) — once per change, never on a no-op set.")]
    public event Action<float>? ZoomChanged;

    /// <summary>Zooms about a screen point, keeping the content under that point fixed.</summary>
    public void ZoomAbout(SKPoint anchorScreen, float zoom)
    {
        SKPoint before = ToContent(anchorScreen);
        Zoom = zoom;
        SKPoint origin = ViewportOrigin;
        // Solves ToContent(anchor) == before for the new pan. It must read _zoom after the setter,
        // because clamping may have changed the requested value; using the argument would drift
        // the anchor at the zoom limits.
        Pan = new SKPoint(before.X - (anchorScreen.X - origin.X) / _zoom,
                          before.Y - (anchorScreen.Y - origin.Y) / _zoom);
    }

    public SKPoint Pan
    {
        get { return _pan; }
        set
        {
            // Setting the same point raises no PanChanged, so listeners see only real moves.
            if (_pan == value)
                return;
            _pan = value;
            PanChanged?.Invoke(value);
        }
    }

    public event Action<SKPoint>? PanChanged;

    /// <summary>
    /// Where the zoomed/panned content area starts on screen. It is the top-left of
    /// <see cref="UiElement.Bounds"/> by default. A subclass may override it to reserve a strip,
    /// so that content stays clear of that strip and never paints into it.
    /// </summary>
    protected virtual SKPoint ViewportOrigin => new SKPoint(Bounds.Left, Bounds.Top);

    /// <summary>The screen rectangle the content is drawn into: from ViewportOrigin to the bottom-right of Bounds.</summary>
    protected SKRect Viewport
    {
        get
        {
            SKPoint origin = ViewportOrigin;
            // Width and height floor at 0, so an origin past the bounds yields an empty clip
            // rather than a negative rectangle.
            return SKRect.Create(origin.X, origin.Y, Math.Max(0, Bounds.Right - origin.X), Math.Max(0, Bounds.Bottom - origin.Y));
        }
    }

    protected SKSize ViewportSize
    {
        get
        {
            SKPoint origin = ViewportOrigin;
            // Floors at 1 rather than 0 because callers divide by this size; the fit and centering
            // math would otherwise hit zero.
            return new SKSize(Math.Max(1, Bounds.Right - origin.X), Math.Max(1, Bounds.Bottom - origin.Y));
        }
    }

    public SKPoint ToContent(SKPoint screen)
    {
        SKPoint origin = ViewportOrigin;
        return new SKPoint((screen.X - origin.X) / _zoom + _pan.X, (screen.Y - origin.Y) / _zoom + _pan.Y);
    }

    public SKPoint ToScreen(SKPoint content)
    {
        SKPoint origin = ViewportOrigin;
        return new SKPoint((content.X - _pan.X) * _zoom + origin.X, (content.Y - _pan.Y) * _zoom + origin.Y);
    }

    /// <summary>A screen-space tolerance (pixels a human sees) expressed in content pixels.</summary>
    public float ToleranceInContent(float screenTolerance) => ToleranceInContent(screenTolerance, _zoom);

    /// <summary>Zoom-invariant core, so a subclass snapshot that already captured its zoom can reproduce the value exactly.</summary>
    public static float ToleranceInContent(float screenTolerance, float zoom) =>
        screenTolerance / Math.Max(zoom, 0.01f);

    /// <summary>Snaps a coordinate to the SnapUnit grid (a no-op when SnapUnit is 1 or less).</summary>
    public float Snap(float value)
    {
        if (SnapUnit <= 1f)
            return value;
        return MathF.Round(value / SnapUnit) * SnapUnit;
    }

    public SKPoint Snap(SKPoint value) => new SKPoint(Snap(value.X), Snap(value.Y));

    /// <summary>Fits <see cref="ContentBounds"/> (with a margin) into the viewport and centers it.</summary>
    public void FitToView() => FitToView(DefaultFitMargin);

    /// <summary>Fits with an explicit margin.</summary>
    public void FitToView(float margin)
    {
        // A fit requested before layout is remembered with its margin and replayed from Layout
        // once the bounds exceed 1 px.
        if (Bounds.Width <= 1 || Bounds.Height <= 1)
        {
            // Not laid out yet — defer until Layout.
            _fitPending = true;
            _fitMargin = margin;
            return;
        }
        SKRect content = ContentBounds;
        // Empty or inverted content leaves zoom and pan untouched rather than dividing by zero.
        if (content.Width <= 0 || content.Height <= 0)
            return;
        SKSize size = ViewportSize;
        // The margin is added to the content size, so it is split across both sides. For example,
        // content 800 wide with margin 80 in a 440 px viewport gives zoom 440/880 = 0.5.
        Zoom = Math.Clamp(Math.Min(size.Width / (content.Width + margin), size.Height / (content.Height + margin)),
            _minZoom, _maxZoom);
        CenterOn(new SKPoint(content.MidX, content.MidY));
    }

    /// <summary>Places a content point at the viewport middle.</summary>
    public void CenterOn(SKPoint content)
    {
        SKSize size = ViewportSize;
        // Pan is the content point at the viewport's top-left, so half the viewport, converted to
        // content units, is subtracted. At zoom 2 with a 400 px width that is 100 units.
        Pan = new SKPoint(content.X - size.Width / _zoom / 2f, content.Y - size.Height / _zoom / 2f);
    }

    public override void Layout()
    {
        // The flag is cleared before FitToView runs, so a fit that still fails to lay out cannot
        // loop; the size check in FitToView re-arms it.
        if (_fitPending && Bounds.Width > 1 && Bounds.Height > 1)
        {
            _fitPending = false;
            FitToView(_fitMargin);
        }
        base.Layout();
    }

    /// <summary>
    /// The surface is the editing target anywhere inside its bounds, whichever content element
    /// is topmost. Without this override, a press on empty space could not reach the surface
    /// and would not pan or start a marquee.
    /// </summary>
    public override UiElement? FindElementAt(SKPoint point) => HitTest(point) ? this : null;

    /// <summary>
    /// Same reasoning: the surface takes focus anywhere inside its bounds while it is enabled.
    /// </summary>
    public override UiElement? FindFocusableAt(SKPoint point) =>
        IsEffectivelyEnabled && HitTest(point) ? this : null;

    protected PointerButton PressedButton { get; private set; }
    protected KeyModifiers PressedModifiers { get; private set; }
    protected bool IsMarqueeing => _gesture == Gesture.Marquee;
    protected bool IsPanning => _gesture == Gesture.Pan;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        _pressScreen = e.Position;
        _pointerScreen = e.Position;
        PressedButton = e.Button;
        PressedModifiers = e.Modifiers;
        // Each press starts from no gesture, so state left by a release that never arrived does
        // not carry over.
        _gesture = Gesture.None;
        _panMoved = false;

        if (e.Button == PointerButton.Middle)
        {
            // Middle always pans, over content too.
            BeginPan();
            return;
        }
        // Subclass content gets the first claim on left and right presses; only middle-button
        // presses bypass it.
        if (OnContentPointerDown(e, ToContent(e.Position)))
            return;
        // Nothing grabbed the press. Shift/Ctrl ALWAYS means marquee — it never falls to pan.
        if ((e.Modifiers & (KeyModifiers.Shift | KeyModifiers.Control)) != 0)
        {
            _gesture = Gesture.Marquee;
            _marqueeStart = _marqueeEnd = ToContent(e.Position);
            return;
        }
        // Right-button presses on empty space without modifiers start no gesture, so their moves
        // and release go to the content hooks.
        if (e.Button == PointerButton.Left)
            BeginPan();
    }

    private void BeginPan()
    {
        _gesture = Gesture.Pan;
        _panStart = _pan;
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        _pointerScreen = e.Position;
        switch (_gesture)
        {
            case Gesture.Pan:
                // Intent threshold on raw screen pixels, independent of zoom.
                float dx = e.Position.X - _pressScreen.X, dy = e.Position.Y - _pressScreen.Y;
                if (Math.Abs(dx) + Math.Abs(dy) > DragDeadZone)
                    _panMoved = true;
                Pan = new SKPoint(_panStart.X - dx / _zoom, _panStart.Y - dy / _zoom);
                break;
            case Gesture.Marquee:
                _marqueeEnd = ToContent(e.Position);
                break;
            default:
                // Content drags only while the pointer is held.
                if (IsPressed)
                    OnContentPointerMove(e, ToContent(e.Position));
                break;
        }
    }

    protected internal override void OnPointerUp(PointerEvent e)
    {
        // The gesture is cleared before the hooks run, so IsPanning, IsMarqueeing and MarqueeBox
        // already read as idle inside OnBackgroundClicked, OnMarqueeCommitted and ClearSelection.
        Gesture gesture = _gesture;
        _gesture = Gesture.None;
        switch (gesture)
        {
            case Gesture.Pan:
                if (!_panMoved)
                    OnBackgroundClicked();
                break;
            case Gesture.Marquee:
                CommitMarquee();
                break;
            default:
                OnContentPointerUp(e, ToContent(e.Position));
                break;
        }
    }

    private void CommitMarquee()
    {
        // The box is normalized so dragging up or left still gives a positive width and height.
        SKRect box = SKRect.Create(Math.Min(_marqueeStart.X, _marqueeEnd.X), Math.Min(_marqueeStart.Y, _marqueeEnd.Y),
            Math.Abs(_marqueeEnd.X - _marqueeStart.X), Math.Abs(_marqueeEnd.Y - _marqueeStart.Y));
        // The test uses width plus height in content units, so a 2 by 1 drag is treated as a click
        // and clears the selection.
        if (box.Width + box.Height < MarqueeClickExtent) // a stray Shift-click, not a marquee
            ClearSelection();
        else
            OnMarqueeCommitted(box);
    }

    /// <summary>Returns true when the content takes the press; false falls through to marquee or pan.</summary>
    protected virtual bool OnContentPointerDown(PointerEvent e, SKPoint content) => false;
    protected virtual void OnContentPointerMove(PointerEvent e, SKPoint content) { }
    protected virtual void OnContentPointerUp(PointerEvent e, SKPoint content) { }
    protected virtual void OnBackgroundClicked() => ClearSelection();

    // Scroll: Ctrl/Super+scroll zooms about the cursor by ZoomStep, Shift+scroll (and a
    // horizontal wheel) pans, and a plain wheel zooms smoothly about the cursor.
    protected internal override bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        // Shift+scroll pans even when only the vertical delta is set.
        if ((modifiers & KeyModifiers.Shift) != 0 && (modifiers & (KeyModifiers.Control | KeyModifiers.Super)) == 0
            || (delta == 0f && horizontalDelta != 0f))
        {
            // Shift with only a vertical wheel pans by that vertical delta. Otherwise the
            // horizontal delta is used, scaled by 40 px per notch. Dividing by zoom makes a notch
            // move the same screen distance at any zoom.
            float pan = (modifiers & KeyModifiers.Shift) != 0 && horizontalDelta == 0f ? delta : horizontalDelta;
            Pan = new SKPoint(_pan.X - pan * HorizontalPanRate / _zoom, _pan.Y);
        }
        else
        {
            // With Ctrl or Super held, each notch steps by ZoomStep whatever its size. A plain
            // wheel scales with the delta: a delta of 1 gives a factor of 1.1, and -1 gives 0.9.
            float factor = (modifiers & (KeyModifiers.Control | KeyModifiers.Super)) != 0
                ? (delta >= 0 ? ZoomStep : 1f / ZoomStep)
                : 1f + delta * WheelZoomRate;
            // Before any pointer event has been seen, zooming anchors on the viewport centre.
            SKPoint anchor = _pointerScreen ?? new SKPoint(Viewport.MidX, Viewport.MidY);
            ZoomAbout(anchor, _zoom * factor);
        }
        // Every scroll is consumed, even when clamping leaves the zoom unchanged.
        return true;
    }

    public override void Draw(SKCanvas canvas)
    {
        // Skips only when both sides are zero, so a surface with a zero width but a positive
        // height still paints.
        if (Bounds.Width <= 0 && Bounds.Height <= 0)
            return; // never laid out
        if (!IsReadyToDraw)
            return; // nothing to paint yet
        ThemeData theme = Theme.Current;
        canvas.Save();
        canvas.ClipRect(Bounds, SKClipOperation.Intersect); // the background never paints outside the box
        OnDraw(canvas);
        canvas.Restore();

        canvas.Save();
        // The transform order maps content to screen as (p - pan) * zoom + origin, the same
        // mapping as ToScreen.
        canvas.ClipRect(Viewport, SKClipOperation.Intersect); // world content never bleeds into the strip
        SKPoint origin = ViewportOrigin;
        canvas.Translate(origin.X, origin.Y);
        canvas.Scale(_zoom);
        canvas.Translate(-_pan.X, -_pan.Y);
        if (ShowGrid)
            DrawGrid(canvas, theme);
        DrawContent(canvas);
        canvas.Restore();

        // The marquee is drawn after Restore in screen space, so its 1 px stroke stays one pixel
        // at any zoom.
        if (_gesture == Gesture.Marquee)
            DrawMarquee(canvas, theme);
        DrawChrome(canvas, theme);
    }

    /// <summary>False until the element can paint its content; Draw skips the whole surface until then.</summary>
    protected virtual bool IsReadyToDraw => true;

    protected override void OnDraw(SKCanvas canvas)
    {
        using var paint = new SKPaint();
        paint.Color = Theme.Current.Color.AppBackground;
        paint.IsAntialias = false;
        canvas.DrawRect(Bounds, paint);
    }

    /// <summary>Screen-space overlay drawn after the content transform (the minimap, hover badges).</summary>
    protected virtual void DrawChrome(SKCanvas canvas, ThemeData theme) { }

    protected void DrawHostedChildren(SKCanvas canvas)
    {
        foreach (UiElement child in Children)
            child.Draw(canvas);
    }

    private void DrawGrid(SKCanvas canvas, ThemeData theme)
    {
        if (GridSpacing < GridSpacingFloor)
            return;
        // Only the visible content span is gridded, so the line count depends on the viewport
        // size, not on the content extent.
        SKPoint topLeft = ToContent(new SKPoint(Viewport.Left, Viewport.Top));
        SKPoint bottomRight = ToContent(new SKPoint(Viewport.Right, Viewport.Bottom));
        // A width of 1/zoom keeps grid lines one screen pixel wide after the canvas scale.
        using var paint = new SKPaint { StrokeWidth = 1f / _zoom };
        // Two weights: a minor line every GridSpacing, a major every fifth one.
        for (int weight = 0; weight < 2; weight++)
        {
            float spacing = weight == 0 ? GridSpacing : GridSpacing * 5f;
            // This skips a weight whose on-screen step falls under 6 px. With the default spacing
            // of 20, minor lines disappear below zoom 0.3, while major lines remain down to zoom
            // 0.06.
            if (spacing * _zoom < GridDenseFloor)
                continue; // too dense at this zoom to mean anything
            paint.Color = theme.Color.Border.WithAlpha(weight == 0 ? (byte)34 : (byte)70);
            // Starting from floor(left / spacing) * spacing aligns the lines to content multiples
            // of the spacing, so they stay fixed to the content while panning.
            for (float x = MathF.Floor(topLeft.X / spacing) * spacing; x < bottomRight.X; x += spacing)
                canvas.DrawLine(x, topLeft.Y, x, bottomRight.Y, paint);
            for (float y = MathF.Floor(topLeft.Y / spacing) * spacing; y < bottomRight.Y; y += spacing)
                canvas.DrawLine(topLeft.X, y, bottomRight.X, y, paint);
        }
    }

    private void DrawMarquee(SKCanvas canvas, ThemeData theme)
    {
        SKPoint a = ToScreen(_marqueeStart), b = ToScreen(_marqueeEnd);
        SKRect box = SKRect.Create(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        using var fill = new SKPaint { Color = theme.Color.Accent.WithAlpha(28), IsAntialias = true };
        canvas.DrawRect(box, fill);
        using var stroke = new SKPaint { Color = theme.Color.Accent, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        canvas.DrawRect(box, stroke);
    }

    /// <summary>The marquee's content-space box, or null when no marquee is in flight.</summary>
    protected SKRect? MarqueeBox => _gesture == Gesture.Marquee
        ? SKRect.Create(Math.Min(_marqueeStart.X, _marqueeEnd.X), Math.Min(_marqueeStart.Y, _marqueeEnd.Y),
            Math.Abs(_marqueeEnd.X - _marqueeStart.X), Math.Abs(_marqueeEnd.Y - _marqueeStart.Y))
        : null;

    private enum Gesture { None, Pan, Marquee }
}
