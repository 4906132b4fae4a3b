using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public abstract class UiElement
{
    private SKRect _bounds;

    [Description("The element's rectangle in absolute scene coordinates. Setting it records a size request; " +
                 "layout containers arrange the actual rect from that request each frame (see SizeRequest).")]
    public SKRect Bounds
    {
        get => _bounds;
        set
        {
            _bounds = value;
            // Only app writes update the zero marker; arrange and self-size writes go through with
            // _writingManaged set, so a container that shrinks the element to zero never counts as
            // the app parking it. Both sides must be zero or negative: a rect of (0, 20) is not
            // parked.
            if (!_writingManaged) _appWroteZero = value.Width <= 0 && value.Height <= 0;
        }
    }

    private bool _appWroteZero;
    private bool _writingManaged;

    [Description("The size the element asks its container for: the last app-set Bounds size, or the " +
                 "element's own self-computed size (AutoSize, wrapping). Containers read this — never Bounds — " +
                 "as layout input.")]
    public SKSize SizeRequest
    {
        get
        {
            LatchSizeRequest();
            return _requestedSize;
        }
    }

    SKSize _requestedSize;
    SKSize _appSize;
    SKSize _lastManagedSize;
    bool _managed;
    bool _arrangedThisFrame;

    // ── Size-request latch (single point) ────────────────────────────────
    //
    // `_requestedSize` is the single source of truth for what an element
    // wants: the app's last sizing request, UNLESS a layout container
    // managed the rect since (its `_managed` marker). A managed element's
    // Bounds are layout territory, invisible to LatchSizeRequest. A new
    // request arrives three ways: an app Bounds write that isn't a re-sync
    // of the last arrange (below), a direct RequestSize (importer
    // containers), or an AutoSize self-report (layout publishes its own
    // size before containers read SizeRequest). Every reader calls
    // LatchSizeRequest before reading _requestedSize, so no computed read
    // can miss a just-landed write.
    private void LatchSizeRequest()
    {
        // A managed rect still at the size of the last arrange is treated as a re-sync, so the app
        // request stays as it was. Any other size, for example an app write after a drag, falls
        // through and becomes the new request.
        if (_managed && Bounds.Size == _lastManagedSize)
            return;                               // the rect is still ours — keep the app request
        // Reached for an unmanaged element or a managed one whose size has moved off the last
        // arranged size; either way the current Bounds size is the request.
        _requestedSize = Bounds.Size;
        _appSize = Bounds.Size;                   // an app request: containers absorb this
        // Clearing the marker means every later Bounds size is read as a request until the next
        // Place, SelfSize or RequestSize.
        _managed = false;
    }

    /// <summary>True while the element sits parked at zero — an app request
    /// of (…, 0) or a rect of (…, 0) while a non-empty size is still
    /// requested.</summary>
    protected bool IsParked =>
        Bounds.Width <= 0 && Bounds.Height <= 0 && (_appWroteZero || !_requestedSize.IsEmpty);

    /// <summary>The app size request, separated from a container's managed
    /// Bounds by the latch. Layout logic uses this, never Bounds: a container
    /// arranges *from* a request and must not read its own managed result
    /// back as one, or re-arranging re-augments it.</summary>
    protected SKSize AppSizeRequest
    {
        get
        {
            LatchSizeRequest();
            return _appSize;                      // app writes only — never use `Bounds` as request input
        }
    }

    /// <summary>Whether this element was arranged by a container since its
    /// last Update.</summary>
    protected bool WasArrangedThisFrame => _arrangedThisFrame;


    /// <summary>How this element behaves as a child of a single-slot layout
    /// container. Default Slot.</summary>
    [Description("How this element places itself horizontally inside the slot its container offers. Stretch (default) fills the slot; Start/Center/End use the resolved size request.")]
    public virtual ChildLayoutStyle ChildLayout => ChildLayoutStyle.Slot;

    /// <summary>How this element places itself horizontally inside the slot
    /// its container offers. Stretch (default) fills the slot; Start,
    /// Center, End take the resolved size request's width and position
    /// within the slot's width.</summary>
    public Alignment HorizontalAlignment { get; set; }

    /// <summary>How this element places itself vertically inside the slot
    /// its container offers — see <see cref="HorizontalAlignment"/>.</summary>
    [Description("How this element places itself vertically inside the slot its container offers. Stretch (default) fills the slot; Start/Center/End use the resolved size request.")]
    public Alignment VerticalAlignment { get; set; }

    /// <summary>Row this element occupies in a parent Grid (ignored elsewhere).</summary>
    [Description("Row this element occupies in a parent Grid (ignored elsewhere).")]
    public int GridRow { get; set; }
    /// <summary>Column this element occupies in a parent Grid (ignored elsewhere).</summary>
    [Description("Column this element occupies in a parent Grid (ignored elsewhere).")]
    public int GridColumn { get; set; }
    /// <summary>Rows spanned in a parent Grid.</summary>
    [Description("Rows spanned in a parent Grid.")]
    public int GridRowSpan { get; set; } = 1;
    /// <summary>Columns spanned in a parent Grid.</summary>
    [Description("Columns spanned in a parent Grid.")]
    public int GridColumnSpan { get; set; } = 1;

    /// <summary>How the width request is interpreted: logical pixels (default) or a
    /// percentage of the container's offered slot (100 = fill, 50 = half).</summary>
    [Description("How the width request is interpreted: logical pixels (default) or a percentage of the container's offered slot (100 = fill).")]
    public SizeUnit WidthUnit { get; set; }

    /// <summary>How the height request is interpreted — see <see cref="WidthUnit"/>.</summary>
    [Description("How the height request is interpreted: logical pixels (default) or a percentage of the container's offered slot (100 = fill).")]
    public SizeUnit HeightUnit { get; set; }

    /// <summary>The request's width and height resolved against the
    /// container's offered slot: percentages scale with the slot, pixels
    /// pass through.</summary>
    public SKSize ResolveSize(SKSize available)
    {
        SKSize r = SizeRequest;
        // Percent scales the offered slot: available width 400 and a request width of 50 give 200.
        // Pixel axes ignore the slot.
        return new SKSize(
            WidthUnit == SizeUnit.Percent ? available.Width * r.Width / 100f : r.Width,
            HeightUnit == SizeUnit.Percent ? available.Height * r.Height / 100f : r.Height);
    }

    /// <summary>Records a managed size request WITHOUT placing — the
    /// placement-free sibling of <see cref="Place"/>/<see cref="Bounds"/>,
    /// for importer containers that store a size and let constraint layout
    /// place the element. A later app <c>Bounds</c> WRITE of a different
    /// size releases it like any other managed element.</summary>
    public void RequestSize(SKSize size)
    {
        // Latching first turns any pending app write into the current value before it is replaced,
        // so the stored request is always the newer of the two.
        LatchSizeRequest();                       // releases a stale latch first
        _requestedSize = size;
        _appSize = size;
        // The present rect, whatever its size, is marked managed; only an app write of a different
        // size releases the request set here.
        _lastManagedSize = Bounds.Size;           // the current rect counts as managed
        _managed = true;
    }

    /// <summary>Containers call this to place the element inside the slot its
    /// container offers, aligned per <see cref="HorizontalAlignment"/> and
    /// <see cref="VerticalAlignment"/>.</summary>
    public void Arrange(SKRect slot) => ArrangeExact(AlignInSlot(slot));

    /// <summary>Containers call this to place the element at an exact rect,
    /// recording that it was arranged this frame.</summary>
    public void ArrangeExact(SKRect rect)
    {
        Place(rect);
        // Set after Place so WasArrangedThisFrame reports true only once the rect has actually
        // been written.
        _arrangedThisFrame = true;
    }

    /// <summary>Places the element exactly (the arrange wraps Bounds
    /// assignment). The writes are marked managed, so the <see cref="Bounds"/>
    /// setter's app-sizing track doesn't latch the rect; the last managed size
    /// is recorded so a later app <c>Bounds</c> WRITE of a DIFFERENT size —
    /// a drag, an editor nudge, a resize gesture — still releases the size
    /// back to the app.</summary>
    public void Place(SKRect rect)
    {
        // Latch before overwriting Bounds: an app write that landed since the last arrange must
        // become the request now, or the managed write below would hide it for good.
        LatchSizeRequest();   // the release below needs this frame's request
        // Suppresses the zero tracking in the Bounds setter for this write only; it must be
        // cleared straight after so app writes keep being tracked.
        _writingManaged = true;
        Bounds = rect;
        _writingManaged = false;
        // Recorded after the write so that the next latch sees Bounds equal to this size and keeps
        // the request.
        _lastManagedSize = rect.Size;
        _managed = true;
    }

    /// <summary>Returns the slot unchanged when both alignments stretch;
    /// otherwise places the resolved size request (percentages resolved
    /// against the slot) within the slot along each non-stretching axis.</summary>
    SKRect AlignInSlot(SKRect slot)
    {
        // Both axes stretching means the slot is used as given, and SizeRequest is never read, so
        // no latch happens here.
        if (HorizontalAlignment == Alignment.Stretch && VerticalAlignment == Alignment.Stretch)
            return slot;

        // Percentages resolve against this slot, so the same request gives different sizes in
        // different slots.
        SKSize naturalSize = ResolveSize(slot.Size);

        // A stretching axis takes the slot extent and ignores the request on that axis.
        float w = HorizontalAlignment == Alignment.Stretch ? slot.Width : naturalSize.Width;
        float h = VerticalAlignment == Alignment.Stretch ? slot.Height : naturalSize.Height;
        // The size is not clamped to the slot, so a request wider than the slot gives a negative
        // offset for Center or End. Example: left 10, width 100, w 40; Center gives x 40 and End
        // gives x 70.
        float x = HorizontalAlignment switch
        {
            Alignment.Center => slot.Left + (slot.Width - w) / 2f,
            Alignment.End => slot.Right - w,
            _ => slot.Left,
        };
        float y = VerticalAlignment switch
        {
            Alignment.Center => slot.Top + (slot.Height - h) / 2f,
            Alignment.End => slot.Bottom - h,
            _ => slot.Top,
        };
        return SKRect.Create(x, y, w, h);
    }

    /// <summary>Self-sizing containers (Border, Expander) call this when their
    /// layout pins them to a measured rect — Bounds AND the size request — so
    /// the element reads its own measured size on the next Draw pass instead
    /// of the stale pre-layout one.</summary>
    protected void SelfSize(SKRect rect)
    {
        // Same order as in Place: a pending app request is latched before the rect write
        // overwrites Bounds.
        LatchSizeRequest();   // a pending request must become the app value,
        _writingManaged = true;               // and the rect write below is an own
        Bounds = rect;                        // size report, not an app request
        _writingManaged = false;
        // Percent axes keep their percentage, since the measured pixel width is not a percentage.
        // With WidthUnit Percent, a request of 50 and a measured width of 200, the width request
        // stays 50; a pixel axis takes 200.
        _requestedSize = new SKSize(WidthUnit == SizeUnit.Percent ? _requestedSize.Width : rect.Width,
                                    HeightUnit == SizeUnit.Percent ? _requestedSize.Height : rect.Height);
        // Same size as the rect, so the next latch keeps this self-reported request.
        _lastManagedSize = rect.Size;   // so an app Bounds write equal to `rect` is a re-sync, not a request
        _managed = true;
    }

    /// <summary>True while the pointer is over this element. Set by the scene; controls read it in their draw code for hover effects.</summary>
    [Description("True while the pointer is over this element. Set by the scene; controls read it in their draw code for hover effects.")]
    public bool IsHovered
    {
        get;
        internal set;
    }

    /// <summary>True between pointer-down and pointer-up on this element (pointer capture). Set by the scene.</summary>
    [Description("True between pointer-down and pointer-up on this element (pointer capture). Set by the scene.")]
    public bool IsPressed
    {
        get;
        internal set;
    }

    /// <summary>Opt-in: clicking this element gives it keyboard focus.</summary>
    [Description("Opt-in: clicking this element gives it keyboard focus.")]
    public bool IsFocusable
    {
        get;
        set;
    }

    /// <summary>True while this element has keyboard focus. Set by the scene.</summary>
    [Description("True while this element has keyboard focus. Set by the scene.")]
    public bool IsFocused
    {
        get;
        internal set;
    }

    /// <summary>Text shown in a tooltip after the pointer dwells here (~0.6s); null for none.</summary>
    [Description("Text shown in a tooltip after the pointer dwells here (~0.6s); null for none.")]
    public string? Tooltip
    {
        get;
        set;
    }

    /// <summary>Mouse cursor shown while this element is hovered (applied via the scene's CursorService).</summary>
    [Description("Mouse cursor shown while this element is hovered (applied via the scene's CursorService).")]
    public CursorType Cursor
    {
        get;
        set;
    }

    /// <summary>Items the scene shows as a context menu on right-click; null for none.</summary>
    [Description("Items the scene shows as a context menu on right-click; null for none.")]
    public System.Collections.Generic.List<MenuItem>? ContextMenu
    {
        get;
        set;
    }

    /// <summary>The scene this element was last rendered by; null before its first frame.</summary>
    [Description("The scene this element was last rendered by; null before its first frame.")]
    public UiScene? Scene
    {
        get;
        internal set;
    }


    /// <summary>Child elements, drawn after (on top of) this element; later children hit-test first.</summary>
    [Description("Child elements, drawn after (on top of) this element; later children hit-test first.")]
    public System.Collections.Generic.List<UiElement> Children { get; } = [];

    /// <summary>When false, the element (but not its children) is invisible to hit-testing — it can't be hovered or clicked.</summary>
    [Description("When false, the element (but not its children) is invisible to hit-testing — it can't be hovered or clicked.")]
    public bool IsHitTestVisible { get; set; } = true;

    /// <summary>When false, this element and its children are not drawn,
    /// not hit-testable, and take no space in a stacking container (Grid
    /// keeps the cell — a hidden cell still holds its place). Default true.</summary>
    [Description("When false, this element and its children are not drawn, not hit-testable, and take no space in a stacking container. A Grid keeps the cell.")]
    public bool IsVisible { get; set; } = true;

    /// <summary>Whether this element responds to input. Disabled elements
    /// still block clicks (no click-through) but receive no hover, press,
    /// click, focus, or key events; they draw with their disabled tokens and
    /// disable their whole subtree. Tooltips still show.</summary>
    [Description("Whether this element responds to input. Disabled elements still block clicks (no click-through) but receive no hover/press/click/focus/keys, draw with disabled tokens, and disable their whole subtree. Tooltips still show.")]
    public bool IsEnabled { get; set; } = true;

    /// <summary>IsEnabled ANDed down from ancestors, computed by the scene
    /// each frame; draw code reads this for disabled visuals.</summary>
    [Description("IsEnabled ANDed down from ancestors, computed by the scene each frame; draw code reads this for disabled visuals.")]
    public bool IsEffectivelyEnabled { get; internal set; } = true;

    /// <summary>Per-frame update hook, called top-down by the scene.</summary>
    public virtual void Update(float deltaSeconds)
    {
        // The flag is cleared before the children update and before the Layout pass, so any
        // Arrange made during layout marks the element for the rest of this frame.
        _arrangedThisFrame = false;
        foreach (UiElement child in Children)
        {
            child.Update(deltaSeconds);
        }
    }

    /// <summary>Arrange/size pass, called top-down by the scene after updates.</summary>
    public virtual void Layout()
    {
        foreach (UiElement child in Children)
        {
            child.Layout();
        }
    }

    /// <summary>Paints this element (only when its Bounds are non-zero).</summary>
    public virtual void Draw(SKCanvas canvas)
    {
        // Skips only when both sides are zero or negative; a rect of (0, 20) still draws. The
        // early return also skips the whole subtree.
        if (Bounds.Width <= 0 && Bounds.Height <= 0)
        {
            return;
        }

        if (!IsVisible)
        {
            return;
        }

        // The parent paints first, so the children drawn in the loop below land on top of it.
        OnDraw(canvas);

        foreach (UiElement child in Children)
        {
            child.Draw(canvas);
        }
    }

    /// <summary>Called for every element while drawing, parent before child.</summary>
    protected abstract void OnDraw(SKCanvas canvas);

    /// <summary>Whether the point falls inside this element (its Bounds) and the element is
    /// hit-testable (visible and hit-test visible).</summary>
    public virtual bool HitTest(SKPoint point)
    {
        return IsVisible && IsHitTestVisible && Bounds.Contains(point);
    }

    /// <summary>Descendant pointer-down notification. Fires on ancestors of the hit element
    /// only.</summary>
    public virtual void OnDescendantPointerDown(PointerEvent e) { }

    /// <summary>Top-most hit-testable element at the point in this subtree, or null
    /// if nothing is hit here.</summary>
    public virtual UiElement? FindElementAt(SKPoint point)
    {
        if (!IsVisible)
        {
            return null;
        }
        // Reverse order matches drawing: the last child drawn is on top, so it is hit first.
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            // Children are searched before this element's own Bounds, so a child outside its
            // parent's rect can still be found.
            UiElement? hit = Children[i].FindElementAt(point);
            if (hit != null)
            {
                return hit;
            }
        }
        // A parent is returned only when no child claims the point; IsHitTestVisible false lets
        // the point go through to whatever sits behind.
        return HitTest(point) ? this : null;
    }

    /// <summary>Top-most focusable element hit at the point, or null.</summary>
    public virtual UiElement? FindFocusableAt(SKPoint point)
    {
        // A disabled element removes its whole subtree from the focus search, which matches
        // IsEnabled disabling the subtree.
        if (!IsEffectivelyEnabled || !IsVisible)
        {
            return null;
        }
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            UiElement? hit = Children[i].FindFocusableAt(point);
            if (hit != null)
            {
                return hit;
            }
        }
        // IsFocusable alone is not enough: HitTest also requires visibility, hit-test visibility
        // and the point inside Bounds.
        return IsFocusable && HitTest(point) ? this : null;
    }

    /// <summary>The pointer entered this element's Bounds.</summary>
    protected internal virtual void OnPointerEnter()
    {
    }

    /// <summary>The pointer moved off this element's Bounds.</summary>
    protected internal virtual void OnPointerLeave()
    {
    }

    /// <summary>Primary button down on this element.</summary>
    protected internal virtual void OnPointerDown(PointerEvent e)
    {
    }

    /// <summary>Primary button up on this element.</summary>
    protected internal virtual void OnPointerUp(PointerEvent e)
    {
    }

    /// <summary>Pointer moved over this element.</summary>
    protected internal virtual void OnPointerMove(PointerEvent e)
    {
    }

    /// <summary>Primary click: pointer-down and pointer-up both landed here.</summary>
    protected internal virtual void OnClick()
    {
    }

    /// <summary>Mouse wheel turned while hovering the element. Return true
    /// when the event was consumed (a scroll container scrolled its content),
    /// false to let it bubble to a nested container.</summary>
    protected internal virtual bool OnScroll(float delta)
    {
        // Returning false lets the wheel event go on to an enclosing scroll container.
        return false;
    }

    /// <summary>Mouse wheel turned with a horizontal component and the held
    /// modifier keys; by default forwards the vertical delta to
    /// <see cref="OnScroll(float)"/>.</summary>
    protected internal virtual bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        // Overrides that only care about vertical scrolling can override the one-argument form;
        // the horizontal delta and modifiers are dropped here.
        return OnScroll(delta);
    }

    /// <summary>This element gained keyboard focus.</summary>
    protected internal virtual void OnFocusGained()
    {
    }

    /// <summary>This element lost keyboard focus.</summary>
    protected internal virtual void OnFocusLost()
    {
    }

    /// <summary>A key went down while this element has focus; return true if consumed.</summary>
    protected internal virtual bool OnKeyDown(KeyEvent e)
    {
        // Returning false leaves the key unconsumed.
        return false;
    }

    /// <summary>A key went up while this element has focus.</summary>
    protected internal virtual void OnKeyUp(KeyEvent e)
    {
    }

    /// <summary>A printable character was typed while this element has focus.</summary>
    protected internal virtual void OnTextInput(char c)
    {
    }

    /// <summary>Right pointer-button release landed on this element. Return
    /// true if consumed/opened a context menu.</summary>
    protected internal virtual bool OnContextRequested(PointerEvent e)
    {
        // Returning false leaves the right-click unhandled.
        return false;
    }
}
