using System.ComponentModel;
using SkiaSharp;
namespace Ixrito;

/// <summary>
/// A zoom-pan surface that also hosts elements positioned freely by their <see cref="UiElement.Bounds"/> — the free-layout container
/// a designer or any drawing surface needs. Click an element to select it (above the pan threshold, so a dragging gesture still
/// pans), drag it to move — snapped to <see cref="ZoomPanSurface.SnapUnit"/> — click empty space to clear, and Delete or Backspace
/// routes the chosen element to <see cref="DeleteRequested"/> for the caller to remove. Structural editing — adding, z-ordering,
/// styling — stays with the caller, which owns the children list.
/// </summary>
public sealed class Canvas : ZoomPanSurface
{
    // Hit slop lives in SCREEN pixels (PickTolerance), converted to content units at the event — a slop measured in content units would
    // itself zoom, which is exactly what made picking fiddly at small zooms and unforgiving at large ones.
    private const float PickTolerance = 2f;
    private const float NudgeStep = 1f;
    private const float NudgeStepCoarse = 10f;
    /// <summary>
    /// The primary is always either null or a member of _selection; ApplySelection enforces this.
    /// </summary>
    private UiElement? _primary;                    // the anchor every selection operation works from (the last element clicked)

    // The selection is an ORDERED list — order is click order.
    private readonly List<UiElement> _selection = [];
    /// <summary>
    /// Moves are computed from the snapshot bounds plus the total pointer offset, not by adding up
    /// small steps, so snapping doesn't build up drift.
    /// </summary>
    private readonly List<(UiElement Element, SKRect Start)> _moveStart = []; // every moved element's bounds at gesture start
    private SKPoint _moveOrigin;
    private bool _moved;     // the pointer travelled past the threshold: this gesture is a move (or a marquee), not a click
    private UiElement? _collapseTo; // a bare click on an already-selected MULTI-selection MEANS "just this one", but the collapse defers to
                                    // pointer-UP: it fires only when no drag followed — otherwise multi-selection ITSELF would defeat
                                    // multi-move, which starts from exactly that selection

    public Canvas() => SnapUnit = NudgeStepCoarse;

    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Free;

    [Description("Draws the canvas inert — pan, zoom and selection still work; moving, nudging and deleting do not.")]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// The PRIMARY element — the last one clicked, the anchor every selection operation works from (a multi-move moves everything
    /// in <see cref="SelectedElements"/> together). Setting it replaces the whole selection with this one element, or clears it for null.
    /// </summary>
    public UiElement? SelectedElement
    {
        get => _primary;
        set => ApplySelection(value is null ? [] : [value], value);
    }
    /// <summary>Every selected element in click order — the last entry is the primary (equal to the setter's value).</summary>
    public IReadOnlyList<UiElement> SelectedElements => _selection;

    public event Action<UiElement?>? SelectionChanged;

    /// <summary>Fired with every moved element (and its new bounds already applied) when a drag completes.</summary>
    public event Action<IReadOnlyList<UiElement>>? ElementsMoved;

    /// <summary>Fired on Delete/Backspace with the WHOLE <see cref="SelectedElements">selection</see>; the caller removes the elements.</summary>
    public event Action<IReadOnlyList<UiElement>>? DeleteRequested;

    /// <summary>Whether <paramref name="element"/> is in the selection — cheaper than scanning <see cref="SelectedElements"/> on every paint.</summary>
    public bool IsSelected(UiElement element) => _selection.Contains(element);

    /// <summary>Adds <paramref name="element"/> to the selection, making it the primary. No-op if it's already selected.</summary>
    public void AddToSelection(UiElement element)
    {
        if (_selection.Contains(element)) return;
        ApplySelection([.. _selection, element], element);
    }

    /// <summary>Ctrl-click semantics: add the element, or remove it if it's already selected (its neighbours keep their order).</summary>
    public void ToggleSelection(UiElement element)
    {
        List<UiElement> next = [.. _selection];
        if (!next.Remove(element)) next.Add(element);
        // If the removed element was the primary, the most recently added element that remains
        // takes over.
        ApplySelection(next, next.Contains(element) ? element : next.Contains(_primary!) ? _primary : next.Count > 0 ? next[^1] : null);
    }

    /// <summary>Replaces the WHOLE selection; <paramref name="elements"/>' last entry becomes the primary.</summary>
    public void SetSelection(IEnumerable<UiElement> elements)
    {
        // Distinct keeps the first occurrence of each element, so a repeated element can't appear
        // twice in the click-order list.
        List<UiElement> next = [.. elements.Distinct()];
        ApplySelection(next, next.Count > 0 ? next[^1] : null);
    }

    /// <summary>Selects every child.</summary>
    public void SelectAll() => SetSelection(Children);

    public override void ClearSelection() => ApplySelection([], null);

    private void ApplySelection(List<UiElement> next, UiElement? primary)
    {
        if (primary is not null && !next.Contains(primary)) primary = next.Count > 0 ? next[^1] : null;  // a dropped primary falls back
        // Skips the event when nothing changed, so listeners aren't called on repeated identical
        // selections.
        if (_selection.SequenceEqual(next) && primary == _primary) return;
        _selection.Clear();
        _selection.AddRange(next);
        _primary = primary;
        SelectionChanged?.Invoke(primary);
    }

    /// <summary>Content-child bounding box (tree coordinates), or an empty rectangle when there are none.</summary>
    protected override SKRect ContentBounds
    {
        get
        {
            SKRect bounds = SKRect.Empty;
            bool any = false;
            foreach (UiElement child in Children)
            {
                // A structurally placeless child says so with EMPTY bounds, and an empty rectangle must not fold into the union:
                // `SKRect.Union` with `Empty` STARTS at the origin, dragging every other child's box toward (0,0).
                if (child.Bounds.Width <= 0f && child.Bounds.Height <= 0f) continue;
                bounds = any ? SKRect.Union(bounds, child.Bounds) : child.Bounds;
                any = true;
            }
            return any ? bounds : SKRect.Empty;
        }
    }

    /// <summary>The topmost child whose bounds hit <paramref name="content"/>, inflated by the current slop (see <see cref="PickTolerance"/>).</summary>
    public UiElement? PickAt(SKPoint content)
    {
        float slop = ToleranceInContent(PickTolerance);
        // Walks from the last child to the first, since later children draw on top.
        for (int index = Children.Count - 1; index >= 0; index--)
        {
            SKRect inflated = Children[index].Bounds;
            inflated.Inflate(slop, slop);
            if (inflated.Contains(content.X, content.Y)) return Children[index];
        }
        return null;
    }

    protected override bool OnContentPointerDown(PointerEvent e, SKPoint content)
    {
        // Runs before hit testing so a child removed since the last layout can't stay selected or
        // be dragged.
        PruneSelection();
        UiElement? hit = PickAt(content);
        if (hit is null) return false; // empty surface: let the base start a pan (and clear the selection on a bare click)

        bool modified = (e.Modifiers & (KeyModifiers.Shift | KeyModifiers.Control)) != 0;
        if (modified) ToggleSelection(hit);                  // modifier-click: toggle membership, drag or not
        else if (!IsSelected(hit)) SelectedElement = hit;    // fresh pick: becomes the (only) selection
        else _collapseTo = hit;                              // re-pick of a multi-selection: MAYBE collapse — only if nothing is then dragged

        // A modifier-click never starts a move: _moveStart stays empty, so pointer moves are
        // ignored.
        if (ReadOnly || modified) return true;               // consumed either way: pan is off over a child
        _moveOrigin = content;
        _moved = false;
        _moveStart.Clear();
        foreach (UiElement element in _selection) _moveStart.Add((element, element.Bounds));
        return true;
    }

    protected override void OnContentPointerMove(PointerEvent e, SKPoint content)
    {
        if (_moveStart.Count == 0) return;
        float totalX = content.X - _moveOrigin.X;
        float totalY = content.Y - _moveOrigin.Y;
        // The threshold is measured in screen pixels: content distance times Zoom, Manhattan
        // metric, below 3.
        if (!_moved && (Math.Abs(totalX) + Math.Abs(totalY)) * Zoom < 3) return;  // jitter stays a click
        _moved = true;
        _collapseTo = null; // a drag happened: the multi-selection stands, multi-move proceeds
        foreach ((UiElement element, SKRect start) in _moveStart)
        {
            SKSize size = element.SizeRequest;
            // Width and height come from SizeRequest rather than the start rectangle, so a move
            // also resets the element to its requested size.
            element.Bounds = SKRect.Create(Snap(start.Left + totalX), Snap(start.Top + totalY), size.Width, size.Height);
        }
    }

    protected override void OnContentPointerUp(PointerEvent e, SKPoint content)
    {
        // Only a real drag reports ElementsMoved. A click that never crossed the threshold falls
        // through to the deferred collapse.
        if (_moved && _moveStart.Count > 0) ElementsMoved?.Invoke([.. _moveStart.Select(m => m.Element)]);
        else if (_collapseTo is { } alone) SelectedElement = alone;  // the deferred plain-click collapse (see OnContentPointerDown)
        _collapseTo = null;
        _moved = false;
        _moveStart.Clear();
    }

    /// <summary>Marquee selection: every child whose bounds meet the band.</summary>
    protected override void OnMarqueeCommitted(SKRect box)
        => SetSelection(Children.Where(c => c.Bounds.IntersectsWith(box)));

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // Escape ALWAYS drops the selection — even under ReadOnly.
        if (e.Key == Key.Escape && _selection.Count > 0) { ClearSelection(); return true; }
        if (ReadOnly || _selection.Count == 0) return false;
        if (e.Key is Key.Delete or Key.Backspace) { DeleteRequested?.Invoke([.. _selection]); return true; }
        // Keyboard nudges are deliberately not snapped. Shift moves by the coarse step, which
        // equals SnapUnit.
        float step = (e.Modifiers & KeyModifiers.Shift) != 0 ? NudgeStepCoarse : NudgeStep;
        (float dx, float dy) = e.Key switch { Key.Left => (-step, 0f), Key.Right => (step, 0f), Key.Up => (0f, -step), Key.Down => (0f, step), _ => (0f, 0f) };
        // Non-arrow keys are not consumed, so other handlers can still receive them.
        if (dx == 0 && dy == 0) return false;
        foreach (UiElement element in _selection)
        {
            SKRect bounds = element.Bounds;
            SKSize size = element.SizeRequest;
            element.Bounds = SKRect.Create(bounds.Left + dx, bounds.Top + dy, size.Width, size.Height);
        }
        ElementsMoved?.Invoke([.. _selection]);
        return true;
    }

    public override void Layout()
    {
        base.Layout();
        PruneSelection();
    }

    /// <summary>Drops any element that's no longer a child (detached directly, or under a child that was), keeping the rest in order.</summary>
    private void PruneSelection()
    {
        // The common case is checked quickly so layout doesn't rebuild the list or raise
        // SelectionChanged when nothing was detached.
        if (_selection.Count == 0 || _selection.All(Children.Contains)) return;
        List<UiElement> next = [.. _selection.Where(Children.Contains)];
        ApplySelection(next, next.Contains(_primary!) ? _primary : next.Count > 0 ? next[^1] : null);
    }

    protected override void DrawContent(SKCanvas canvas)
    {
        DrawHostedChildren(canvas);
        if (_selection.Count == 0) return;
        ThemeData theme = Theme.Current; // outline widths are specified in screen pixels, so convert to the surface's content units
        using SKPaint outline = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f / Zoom, Color = theme.Color.Accent.WithAlpha(150) };
        using SKPaint primaryOutline = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f / Zoom, Color = theme.Color.Accent };
        foreach (UiElement element in _selection)
        {
            SKRect box = element.Bounds;
            box.Inflate(2f / Zoom, 2f / Zoom); // clear the element's own border so selection reads as an outer ring
            canvas.DrawRect(box, ReferenceEquals(element, _primary) ? primaryOutline : outline);
        }
    }
}
