/*
 * Arranges two panes around a splitter strip and an optional collapse chevron, both of which it
 * owns as children. Pane sizes come from one of two models: a 0..1 fraction for the first pane, or
 * a pixel size for the second once that size is positive. Collapse state is animated: Update eases
 * _collapseMix toward 0 or 1, and Layout reads it through FirstSizeFor to blend between the open
 * size and the closed size. The splitter's pointer handlers feed drags into DragTo, which writes
 * the fraction, the pixel size or the collapse state, and they turn double-clicks into a collapse
 * toggle or a size reset.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Two panes separated by a draggable splitter. The first pane's share of the available size is
/// <see cref="Fraction"/>, or the second pane holds a pixel size (<see cref="SecondSize"/>); the
/// splitter resizes within <see cref="MinPaneSize"/>. A pane can also collapse when
/// <see cref="CollapsibleSide"/> is set: drag the splitter fully closed, click the chevron, or
/// double-click the splitter. With no collapse side, a double-click in pixel mode restores the
/// default second-pane size.
/// </summary>
public class SplitPane : UiElement, IMarkupChildren
{
    /// <summary>
    /// Created once in the constructor; SyncChildren always re-adds this and the chevron after the
    /// panes.
    /// </summary>
    private readonly SplitterBar _splitter;
    private readonly CollapseButton _chevron;
    private UiElement? _first, _second;
    /// <summary>
    /// Only the SecondSize setter writes _secondSizeDefault; drags change _secondSize alone, so
    /// ResetSecondSize can return to the last value set in code or markup.
    /// </summary>
    private float _secondSize, _secondSizeDefault;
    private bool _collapsed;

    public SplitPane()
    {
        _splitter = new SplitterBar(this);
        _chevron = new CollapseButton(this);
        // Runs even with no panes so the splitter and chevron are children from the start.
        SyncChildren();
    }

    public IEnumerable<UiElement> MarkupChildren
    {
        get
        {
            if (_first != null) yield return _first;
            if (_second != null) yield return _second;
        }
    }

    public void AddMarkupChild(UiElement child)
    {
        // Markup children fill First, then Second; a third child throws instead of replacing a
        // pane.
        if (_first == null) { First = child; return; }
        if (_second == null) { Second = child; return; }
        throw new InvalidOperationException("A SplitPane has two panes; a third child has nowhere to go.");
    }

    [Description("Horizontal = panes side by side; Vertical = stacked.")]
    public Orientation Orientation { get; set; } = Orientation.Horizontal;
    [Description("The left (or top) pane.")]
    public UiElement? First { get => _first; set { _first = value; SyncChildren(); } }
    [Description("The right (or bottom) pane.")]
    public UiElement? Second { get => _second; set { _second = value; SyncChildren(); } }
    [Description("Thickness of the draggable divider.")]
    public float SplitterThickness { get; set; } = 6f;
    [Description("The first pane's share of the total size (0..1). Layout enforces MinPaneSize; with MinPaneSize 0, a fraction of 0 or 1 fully collapses a pane (hosts use this for rail-style collapsing).")]
    public float Fraction
    {
        get => _fraction;
        set
        {
            // Values outside 0..1 are clamped and the event fires only on a real change: setting
            // 1.4 stores 1, then setting 1.2 clamps to 1 again and raises nothing.
            float clamped = Math.Clamp(value, 0f, 1f);
            if (clamped == _fraction) return;
            _fraction = clamped;
            FractionChanged?.Invoke(clamped);
        }
    }
    [Description("Pixel size of the second pane; 0 keeps the fraction model. Clamped to SecondMinSize..SecondMaxSize. Setting it also records the default a double-click on the splitter restores.")]
    public float SecondSize
    {
        get => _secondSize;
        // A negative value becomes 0, which turns pixel mode off.
        set { _secondSize = Math.Max(0, value); _secondSizeDefault = _secondSize; }
    }
    [Description("Smallest the second pane can be dragged to when SecondSize is in use.")]
    public float SecondMinSize { get; set; } = 60f;
    [Description("Largest the second pane can be dragged to when SecondSize is in use.")]
    public float SecondMaxSize { get; set; } = float.MaxValue;
    [Description("Raised while the splitter is dragged in pixel mode, with the new second-pane size.")]
    public event Action<float>? SecondSizeChanged;
    [Description("Minimum size either pane can be dragged down to, in logical pixels.")]
    public float MinPaneSize { get; set; } = 60f;

    private bool PixelMode => _secondSize > 0;

    public void ResetSecondSize()
    {
        // No-op outside pixel mode or when the size already equals the default, so listeners see
        // no redundant event.
        if (!PixelMode || _secondSize == _secondSizeDefault) return;
        _secondSize = _secondSizeDefault;
        SecondSizeChanged?.Invoke(_secondSize);
    }

    /// <summary>
    /// Clamps into SecondMinSize..SecondMaxSize first, with the max raised to the min if it is
    /// smaller, then caps it so the first pane keeps MinPaneSize. Example: available 500, size 480,
    /// min 60 gives 480, then 0..440 gives 440, leaving a 60-pixel first pane.
    /// </summary>
    private float ResolveSecondSize(float available) =>
        Math.Clamp(Math.Clamp(_secondSize, SecondMinSize, Math.Max(SecondMinSize, SecondMaxSize)),
            0, Math.Max(0, available - MinPaneSize));

    [Description("Which pane can collapse: drag the splitter fully closed, or click the chevron at its end. None disables (default).")]
    public SplitCollapseSide CollapsibleSide { get; set; } = SplitCollapseSide.None;
    [Description("True hides the collapsible pane entirely; the splitter stays as the reopen handle. Setting back to false restores the pre-collapse fraction.")]
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            // _restoreFraction starts at -1, so reopening before any collapse leaves the fraction
            // as it is.
            if (value) _restoreFraction = _fraction; // restore what the user had, not the assumed half
            _collapsed = value;
            // This writes _fraction directly, so reopening restores the fraction without raising
            // FractionChanged.
            if (!value && _restoreFraction >= 0) _fraction = Math.Clamp(_restoreFraction, 0, 1);
            CollapsedChanged?.Invoke(value);
        }
    }
    [Description("Raised when Collapsed changes (chevron click, drag past the threshold, or programmatic).")]
    public event Action<bool>? CollapsedChanged;

    public void ToggleCollapsed()
    {
        if (CollapsibleSide != SplitCollapseSide.None) Collapsed = !_collapsed;
    }

    private void SyncChildren()
    {
        // Clearing first means a replaced pane is dropped rather than kept next to the new one.
        Children.Clear();
        if (_first != null) Children.Add(_first);
        if (_second != null) Children.Add(_second);
        Children.Add(_splitter);
        Children.Add(_chevron);
    }

    public override void Layout()
    {
        _splitter.Cursor = Orientation == Orientation.Horizontal ? CursorType.HorizontalSplit : CursorType.VerticalSplit;
        // The splitter only exists between two visible panes.
        bool firstVisible = _first?.IsVisible ?? true, secondVisible = _second?.IsVisible ?? true;
        // A missing pane counts as visible, so the splitter still shows and reserves its thickness
        // when only one pane is set.
        _splitter.IsVisible = firstVisible && secondVisible;

        if (!_splitter.IsVisible)
        {
            // With one pane hidden, the visible pane takes the whole bounds and the chevron gets
            // an empty rect.
            if (firstVisible) _first?.ArrangeExact(Bounds);
            if (secondVisible) _second?.ArrangeExact(Bounds);
            _chevron.ArrangeExact(SKRect.Empty);
            base.Layout();
            return;
        }
        if (Orientation == Orientation.Horizontal)
        {
            // The splitter's thickness comes off first; the second pane gets whatever remains
            // after the first.
            float available = Bounds.Width - SplitterThickness;
            float firstWidth = FirstSizeFor(available);
            _first?.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, firstWidth, Bounds.Height));
            _splitter.ArrangeExact(SKRect.Create(
                Bounds.Left + firstWidth, Bounds.Top, SplitterThickness, Bounds.Height));
            _second?.ArrangeExact(SKRect.Create(
                Bounds.Left + firstWidth + SplitterThickness, Bounds.Top,
                available - firstWidth, Bounds.Height));
        }
        else
        {
            float available = Bounds.Height - SplitterThickness;
            float firstHeight = FirstSizeFor(available);
            _first?.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, firstHeight));
            _splitter.ArrangeExact(SKRect.Create(
                Bounds.Left, Bounds.Top + firstHeight, Bounds.Width, SplitterThickness));
            _second?.ArrangeExact(SKRect.Create(
                Bounds.Left, Bounds.Top + firstHeight + SplitterThickness,
                Bounds.Width, available - firstHeight));
        }
        // The chevron sits centred across the splitter near its start edge, 20 by 24 or 24 by 20,
        // so with the default 6-pixel splitter it overhangs both panes.
        _chevron.ArrangeExact(CollapsibleSide == SplitCollapseSide.None ? SKRect.Empty
            : Orientation == Orientation.Horizontal
                ? SKRect.Create(_splitter.Bounds.MidX - 10, _splitter.Bounds.Top + 4, 20, 24)
                : SKRect.Create(_splitter.Bounds.Left + 4, _splitter.Bounds.MidY - 10, 24, 20));
        base.Layout();
    }

    private float _fraction = 0.5f;
    private float _restoreFraction = -1;
    /// <summary>
    /// With the -1 sentinel, the first Update jumps straight to the target, so a pane that starts
    /// collapsed does not animate closed.
    /// </summary>
    private float _collapseMix = -1; // -1 until the first Update, so laid-out sizes are never stale

    public override void Update(float deltaSeconds)
    {
        float openMix = _collapsed ? 1f : 0f;
        _collapseMix = _collapseMix < 0 ? openMix
            : Animation.Approach(_collapseMix, openMix, deltaSeconds, Theme.Current.Motion.Pane);
        // Snapping within 0.0005 lets FirstSizeFor take its exact 0 and 1 branches instead of
        // leaving a sliver.
        if (MathF.Abs(_collapseMix - openMix) < 0.0005f) _collapseMix = openMix;
        base.Update(deltaSeconds);
    }

    private float FirstSizeFor(float available)
    {
        float openSize = OpenFirstSizeFor(available);
        if (_collapseMix <= 0) return openSize;
        // Collapsing the first pane shrinks it to 0; collapsing the second gives the first pane
        // all the space. Example: available 600, open size 300, first side, mix 0.25 gives 300 +
        // (0 - 300) * 0.25 = 225.
        float closedSize = CollapsibleSide == SplitCollapseSide.First ? 0 : available;
        return _collapseMix >= 1 ? closedSize
            : openSize + (closedSize - openSize) * _collapseMix;
    }

    private float OpenFirstSizeFor(float available)
    {
        if (PixelMode) return available - ResolveSecondSize(available);
        // The upper bound is raised to MinPaneSize when space is short: available 100 with min 60
        // clamps to 60..60, so the first pane gets 60 and the second 40.
        return Math.Clamp(available * _fraction, MinPaneSize, Math.Max(MinPaneSize, available - MinPaneSize));
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // The splitter draws itself; the panes draw themselves too.
    }

    /// <summary>Converts a pointer position (during a splitter drag) back into a fraction or pixel size.</summary>
    private void DragTo(SKPoint position)
    {
        // The floor of 1 keeps the division below from using zero or a negative size.
        float available = Math.Max(1, (Orientation == Orientation.Horizontal ? Bounds.Width : Bounds.Height) - SplitterThickness);
        // Pixel dragging applies only without a collapse side; with one set, every drag goes
        // through the fraction path.
        if (PixelMode && CollapsibleSide == SplitCollapseSide.None)
        {
            // Dragging the left/top splitter grows the right/bottom pane: size the second pane by
            // how far from its own near edge the divider sits.
            float fromEdge = Orientation == Orientation.Horizontal ? position.X - Bounds.Left : position.Y - Bounds.Top;
            // Example: left 0, width 506, thickness 6 gives available 500; a pointer at X 350
            // gives a second pane of 150, inside 60..440.
            float size = Math.Clamp(available - fromEdge, SecondMinSize, Math.Max(SecondMinSize, SecondMaxSize));
            size = Math.Clamp(size, 0, Math.Max(0, available - MinPaneSize));
            if (size == _secondSize) return;
            _secondSize = size;
            SecondSizeChanged?.Invoke(size);
            return;
        }
        float fraction = Orientation == Orientation.Horizontal
            ? (position.X - Bounds.Left) / available
            : (position.Y - Bounds.Top) / available;
        // Dragging the divider fully closed collapses a collapsible pane (VS/SSMS behaviour); dragging
        // back out past the threshold re-opens it.
        if (CollapsibleSide != SplitCollapseSide.None)
        {
            float paneSize = CollapsibleSide == SplitCollapseSide.First ? fraction * available : (1 - fraction) * available;
            // The collapse threshold is half of MinPaneSize: with min 60 and available 500, a
            // first-side fraction of 0.05 is 25 pixels, under 30, so the pane collapses. The
            // setter saves the fraction from the last move that stayed above the threshold.
            if (paneSize < MinPaneSize * 0.5f) { Collapsed = true; return; }
            // The Collapsed setter returns early if the pane is already open, so calling this on
            // every move is cheap; on reopening, the Fraction line below overrides the restored
            // value straight away.
            Collapsed = false;
        }
        Fraction = fraction;
    }

    [Description("Raised while the splitter is dragged, with the new fraction.")]
    public event Action<float>? FractionChanged;

    /// <summary>The draggable divider strip between the two panes.</summary>
    private sealed class SplitterBar : UiElement
    {
        readonly SplitPane _owner;
        private SKPoint _pressPoint;
        private bool _dragged;
        /// <summary>
        /// Tick count of the last qualifying click; 0 means no pending first click.
        /// </summary>
        private long _lastClickTicks;

        public SplitterBar(SplitPane owner) { _owner = owner; }

        protected internal override void OnPointerDown(PointerEvent e)
        {
            _pressPoint = e.Position;
            _dragged = false;
        }

        protected internal override void OnPointerMove(PointerEvent e)
        {
            if (!IsPressed) return;
            // A drag starts once the pointer moves more than 3 pixels in summed X and Y from the
            // press point (2 right plus 2 down is 4). After that, every move drags with no further
            // threshold.
            if (_dragged || Math.Abs(e.Position.X - _pressPoint.X) + Math.Abs(e.Position.Y - _pressPoint.Y) > 3)
            {
                _dragged = true;
                _owner.DragTo(e.Position);
            }
        }

        protected internal override void OnPointerUp(PointerEvent e)
        {
            // Only presses that never became a drag count as clicks, and only when a double-click
            // has something to do.
            if (!_dragged && (_owner.CollapsibleSide != SplitCollapseSide.None || _owner.PixelMode))
            {
                // Double-clicking the divider toggles a collapsible pane; in pixel mode it restores
                // the default width.
                bool doubleClick = Environment.TickCount64 - _lastClickTicks < 400;
                _lastClickTicks = Environment.TickCount64;
                if (doubleClick)
                {
                    if (_owner.CollapsibleSide != SplitCollapseSide.None) _owner.ToggleCollapsed();
                    else _owner.ResetSecondSize();
                    // Zeroing the tick count makes a third quick click start a new pair instead of
                    // firing again.
                    _lastClickTicks = 0;
                }
            }
            // Cleared on release so the next press starts undragged.
            _dragged = false;
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // Split lines spell the two-pane surface, not a pickable frame: the accent only marks
            // the grab while it is pressed.
            using var paint = new SKPaint
            {
                Color = IsPressed ? Theme.Current.Color.Accent
                    : IsHovered ? Theme.Current.Color.TextMuted : Theme.Current.Color.Border,
                IsAntialias = false,
            };
            // Fills the whole strip; the SplitterThickness set in Layout is its visible width.
            canvas.DrawRect(Bounds, paint);
        }
    }

    /// <summary>The chevron button that collapses/restores the pane; only materialised (and thus only
    /// focusable/clickable) when <see cref="SplitPane.CollapsibleSide"/> is set.</summary>
    private sealed class CollapseButton : UiElement
    {
        readonly SplitPane _owner;
        public CollapseButton(SplitPane owner) { _owner = owner; }

        /// <summary>
        /// Does nothing without a collapse side, through ToggleCollapsed's guard; Layout also gives
        /// the chevron an empty rect then.
        /// </summary>
        protected internal override void OnClick() => _owner.ToggleCollapsed();

        public override void Layout()
        {
            // Reapplied on every layout pass.
            Cursor = CursorType.Hand;
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var t = Theme.Current;
            // The chevron shows the reveal direction; the accent marks it only while hovered.
            using (var fill = new SKPaint
            {
                Color = IsPressed ? t.Color.SurfacePressed : IsHovered ? t.Color.SurfaceHover : t.Color.Surface,
                IsAntialias = true,
            })
                canvas.DrawRoundRect(Bounds, 5, 5, fill);
            using (var border = new SKPaint
            {
                Color = IsHovered ? t.Color.Accent : t.Color.Border,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
            })
                canvas.DrawRoundRect(Bounds, 5, 5, border);
            // True for an open first-side pane or a collapsed second-side pane, so the chevron
            // points the way the divider would move when clicked: left or up while it can close
            // toward the start.
            bool expanded = (_owner.CollapsibleSide == SplitCollapseSide.First) != _owner.Collapsed;
            var glyph = _owner.Orientation == Orientation.Horizontal
                ? (expanded ? IconGlyph.ChevronLeft : IconGlyph.ChevronRight)
                : (expanded ? IconGlyph.ChevronUp : IconGlyph.ChevronDown);
            IconRenderer.Draw(canvas, glyph,
                SKRect.Create(Bounds.MidX - 6, Bounds.MidY - 6, 12, 12),
                IsHovered ? t.Color.Accent : t.Color.TextMuted, 1.7f);
        }
    }
}
