using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The host-independent heart of the GUI: element tree, layout, hit-testing, focus, popup layer.
/// Hosts own windowing glue (input conversion, run loop, WM integration) and drive this via
/// Render / PointerMove / PointerDown / PointerUp / KeyDown.
/// </summary>
public sealed class UiScene
{
    /// <summary>
    /// Hold time before a repeatable key starts repeating, in seconds; after it, one repeat fires
    /// every KeyRepeatInterval.
    /// </summary>
    private const float KeyRepeatDelay = 0.45f;
    private const float KeyRepeatInterval = 0.033f;
    /// <summary>
    /// Caps repeats in one frame so a long stall (e.g. 2 s at a 0.033 s interval, about 60 repeats)
    /// fires at most 10 instead of a burst.
    /// </summary>
    private const int MaxRepeatsPerFrame = 10;
    private const float TooltipFadeSeconds = 0.1f;
    /// <summary>
    /// Extra margin around the layer saved for the entrance animation, so the dialog's scale-up and
    /// the popup's slide stay inside the layer and are not clipped.
    /// </summary>
    private const float EntranceLayerInflation = 60f;

    /// <summary>
    /// Seconds before a hint pops once the pointer rests on a control.
    /// </summary>
    public float TooltipDelay { get; set; } = 0.6f;

    private readonly List<PopupEntry> _popups = new();
    private readonly List<DialogEntry> _dialogs = new();
    private CursorType _appliedCursor = CursorType.Default;
    private UiElement? _hovered;
    private UiElement? _pressed;
    private int _nextPopupGroup;
    private KeyEvent? _heldKey;
    private float _heldKeyTime;
    private SKPoint _pointerPosition;
    private float _hoverTime;
    // Set by any press or scroll; cleared when the pointer next moves to a different control.
    private bool _tooltipSuppressed;

    public UiElement? Root { get; set; }
    public SKColor? Background { get; set; }
    public IClipboard? Clipboard { get; set; }
    public ICursorService? CursorService { get; set; }
    public IFileDialogService? FileDialogs { get; set; }
    public INavigator? Navigator { get; set; }
    public Func<string, SKImage?>? AssetLoader { get; set; }
    public Func<string, string>? PathResolver { get; set; }
    public UiElement? FocusedElement { get; private set; }

    public void Render(SKCanvas canvas) => Render(canvas, 0f);

    /// <summary>
    /// Queue of marshalled callbacks; drained at the start of every frame on the thread that
    /// calls <see cref="Render(SKCanvas, float)"/>.
    /// </summary>
    public FrameDispatcher? Dispatcher { get; set; }

    /// <summary>
    /// Receives exceptions thrown by dispatched callbacks while the queue is drained.
    /// </summary>
    public Action<Exception>? OnDispatchError { get; set; }

    /// <summary>
    /// Invoked with each layer root (base scene, dialogs, popups) after the frame is drawn.
    /// </summary>
    public static Action<UiElement>? Rendered { get; set; }

    public void Render(SKCanvas canvas, float deltaSeconds)
    {
        // Draining first lets callbacks queued from other threads change the tree before this
        // frame attaches, updates and lays it out.
        Dispatcher?.Drain(OnDispatchError);
        var theme = Theme.Current;
        // Re-attaching every frame keeps Scene and IsEffectivelyEnabled current for elements added
        // or disabled since the last frame.
        Attach(Root, true);
        Root?.Update(deltaSeconds);
        foreach (var entry in _dialogs)
        {
            Attach(entry.Dialog, true);
            entry.Dialog.Update(deltaSeconds);
            entry.Age += deltaSeconds;
        }
        // Over a copy: a popup may close itself in its Update, as a toast does when its time is up.
        foreach (var entry in _popups.ToArray())
        {
            Attach(entry.Popup, true);
            entry.Popup.Update(deltaSeconds);
            entry.Age += deltaSeconds;
        }
        // Runs after Update so a control disabled during this frame loses focus before key repeat
        // can send it another key.
        if (FocusedElement is { IsEffectivelyEnabled: false })
            SetFocus(null);
        TickKeyRepeat(deltaSeconds);
        TickTooltip(deltaSeconds);
        Root?.Layout();
        foreach (var entry in _dialogs)
            entry.Dialog.Layout();
        foreach (var entry in _popups)
            entry.Popup.Layout();
        canvas.Clear(Background ?? theme.Color.AppBackground);
        Root?.Draw(canvas);
        foreach (var entry in _dialogs)
        {
            float t = Easing.Entrance(theme.Interaction.Easing,
                Math.Min(1f, entry.Age / Math.Max(0.001f, theme.Motion.Dialog)));
            if (Root is { } backdrop)
            {
                var color = theme.Color.Backdrop;
                // The backdrop fades in with the dialog; each dialog draws its own, so stacked
                // dialogs darken the content beneath them more.
                using var paint = new SKPaint { Color = color.WithAlpha((byte)(color.Alpha * t)) };
                canvas.DrawRect(backdrop.Bounds, paint);
            }
            DrawWithEntrance(canvas, entry.Dialog, t, isDialog: true);
        }
        foreach (var entry in _popups)
        {
            float t = Easing.Entrance(theme.Interaction.Easing,
                Math.Min(1f, entry.Age / Math.Max(0.001f, theme.Motion.Menu)));
            DrawWithEntrance(canvas, entry.Popup, t, isDialog: false);
        }
        DrawTooltip(canvas);
        if (Rendered is { } rendered)
        {
            if (Root is { } root) rendered(root);
            foreach (var entry in _dialogs) rendered(entry.Dialog);
            foreach (var entry in _popups) rendered(entry.Popup);
        }
    }

    private static void DrawWithEntrance(SKCanvas canvas, UiElement element, float t, bool isDialog)
    {
        // Once the entrance has finished, the element is drawn directly, with no offscreen layer.
        if (t >= 1f)
        {
            element.Draw(canvas);
            return;
        }
        var bounds = element.Bounds;
        bounds.Inflate(EntranceLayerInflation, EntranceLayerInflation);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(t * 255f)) };
        canvas.SaveLayer(bounds, paint);
        if (isDialog)
        {
            // Dialogs grow from 97% to full size about their centre, e.g. t = 0.5 gives a scale of
            // 0.985.
            float scale = 0.97f + 0.03f * t;
            canvas.Translate(element.Bounds.MidX, element.Bounds.MidY);
            canvas.Scale(scale);
            canvas.Translate(-element.Bounds.MidX, -element.Bounds.MidY);
        }
        else
        {
            // Popups slide down into place, starting 6 units high at t = 0.
            canvas.Translate(0, -6f * (1f - t));
        }
        element.Draw(canvas);
        canvas.Restore();
    }

    private void Attach(UiElement? element, bool parentEnabled)
    {
        if (element == null) return;
        element.Scene = this;
        // A disabled ancestor disables its whole subtree, whatever the children's own IsEnabled
        // says.
        element.IsEffectivelyEnabled = parentEnabled && element.IsEnabled;
        foreach (var child in element.Children)
            Attach(child, element.IsEffectivelyEnabled);
    }

    public void SetFocus(UiElement? element)
    {
        // Setting the same element again is a no-op, so focus callbacks fire only on a real
        // change.
        if (ReferenceEquals(FocusedElement, element)) return;
        CancelKeyRepeat();
        if (FocusedElement is { } previous)
        {
            previous.IsFocused = false;
            previous.OnFocusLost();
        }
        FocusedElement = element;
        if (element != null)
        {
            element.IsFocused = true;
            element.OnFocusGained();
        }
    }

    /// <summary>
    /// Offered keys that carry Ctrl or Super before the focused control sees them. Returns true
    /// when the accelerator handled the key. Null means no accelerators are wired and every
    /// such key goes to the focused control.
    /// </summary>
    public Func<KeyEvent, bool>? AcceleratorHandler { get; set; }

    public void KeyDown(KeyEvent e)
    {
        CancelKeyRepeat();
        // Accelerators are offered keys carrying Ctrl or Super before the focused control sees
        // them; a true result consumes the key.
        if ((e.Modifiers & (KeyModifiers.Control | KeyModifiers.Super)) != 0 &&
            AcceleratorHandler?.Invoke(e) == true) return;
        // Only a key the focused control handled can repeat, and repeats go to whichever element
        // holds focus at that moment.
        if (FocusedElement?.OnKeyDown(e) == true)
        {
            if (IsRepeatable(e.Key))
            {
                _heldKey = e;
                _heldKeyTime = 0f;
            }
            return;
        }
        // Tab and Escape are reached only when the focused control left them unhandled.
        if (e.Key == Key.Tab)
            CycleFocus(e.Shift);
        else if (e.Key == Key.Escape)
        {
            // Escape closes the topmost light-dismiss popup first, then the topmost dialog, and
            // with neither open it clears focus.
            int light = _popups.FindLastIndex(entry => entry.LightDismiss);
            if (light >= 0)
                ClosePopup(_popups[light].Popup);
            else if (_dialogs.Count > 0)
                CloseDialog(_dialogs[^1].Dialog);
            else
                SetFocus(null);
        }
    }

    public void KeyUp(Key key)
    {
        // Only the held key's release stops repeat; releasing any other key leaves it running.
        if (_heldKey?.Key == key) CancelKeyRepeat();
        FocusedElement?.OnKeyUp(new KeyEvent(key, KeyModifiers.None));
    }

    public void TextInput(char c) => FocusedElement?.OnTextInput(c);

    public void CycleFocus(bool backwards = false)
    {
        var list = new List<UiElement>();
        CollectFocusables(InteractiveRoot, list);
        if (list.Count == 0) return;
        int index = FocusedElement is { } f ? list.IndexOf(f) : -1;
        // With no focus (index -1), forward lands on the first element and backward on the last;
        // both directions wrap around.
        index = backwards ? (index <= 0 ? list.Count - 1 : index - 1) : (index + 1) % list.Count;
        SetFocus(list[index]);
    }

    private static void CollectFocusables(UiElement? element, List<UiElement> result)
    {
        if (element == null || !element.IsEffectivelyEnabled) return;
        if (element.IsFocusable) result.Add(element);
        foreach (var child in element.Children) CollectFocusables(child, result);
    }

    private static bool IsRepeatable(Key key) => key is
        Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.Backspace or Key.Delete;

    private void TickKeyRepeat(float deltaSeconds)
    {
        if (_heldKey is not { } key || FocusedElement == null) return;
        _heldKeyTime += deltaSeconds;
        int repeats = 0;
        // Time after the first repeat fires is kept, so later repeats follow every
        // KeyRepeatInterval and do not wait out the delay again.
        while (_heldKeyTime >= KeyRepeatDelay && repeats++ < MaxRepeatsPerFrame)
        {
            _heldKeyTime -= KeyRepeatInterval;
            FocusedElement.OnKeyDown(key);
        }
    }

    private void CancelKeyRepeat()
    {
        _heldKey = null;
        _heldKeyTime = 0f;
    }

    private sealed class PopupEntry
    {
        public required UiElement Popup;
        public Action? OnClosed;
        public int Group;
        public float Age;
        public bool LightDismiss = true;
    }

    private sealed class DialogEntry
    {
        public required UiElement Dialog;
        public Action? OnClosed;
        public float Age;
    }

    public void OpenPopup(UiElement popup, Action? onClosed = null, bool lightDismiss = true)
    {
        Attach(popup, true);
        // Each popup opened this way starts its own group.
        _popups.Add(new PopupEntry { Popup = popup, OnClosed = onClosed, Group = _nextPopupGroup++, LightDismiss = lightDismiss });
    }

    /// <summary>
    /// Joins an existing popup's group — for menus that spawn other menus. Escape and
    /// light-dismiss close the whole group, so the root closing takes its children with it
    /// instead of orphaning them.
    /// </summary>
    public void OpenPopup(UiElement popup, UiElement groupWith, Action? onClosed = null)
    {
        int index = _popups.FindIndex(entry => ReferenceEquals(entry.Popup, groupWith));
        // If groupWith is not open, the popup gets a new group of its own.
        int group = index < 0 ? _nextPopupGroup++ : _popups[index].Group;
        Attach(popup, true);
        _popups.Add(new PopupEntry { Popup = popup, OnClosed = onClosed, Group = group });
    }

    /// <summary>
    /// Closes a popup and everything opened above it in its group. No-op for a popup that is
    /// not in the scene.
    /// </summary>
    public void ClosePopup(UiElement popup)
    {
        while (true)
        {
            int index = _popups.FindIndex(entry => ReferenceEquals(entry.Popup, popup));
            if (index < 0) return;
            int group = _popups[index].Group;
            // Topmost member of the group above this entry closes first.
            int memberAbove = -1;
            // Scans down from the top for the highest member of the same group above the target,
            // so a nested menu chain closes from its tip toward the target.
            for (int i = _popups.Count - 1; i > index; i--)
                if (_popups[i].Group == group) { memberAbove = i; break; }
            if (memberAbove < 0) { ClosePopupAt(index); return; }
            ClosePopupAt(memberAbove);
        }
    }

    /// <summary>Closes every member of <paramref name="member"/>'s popup group.</summary>
    public void ClosePopupGroup(UiElement member)
    {
        int index = _popups.FindIndex(entry => ReferenceEquals(entry.Popup, member));
        if (index < 0) return;
        int group = _popups[index].Group;
        while (true)
        {
            int i = _popups.FindLastIndex(entry => entry.Group == group);
            if (i < 0) return;
            ClosePopupAt(i);
        }
    }

    public void CloseAllPopups()
    {
        while (_popups.Count > 0)
            ClosePopupAt(_popups.Count - 1);
    }

    /// <summary>
    /// The entry is removed before OnClosed runs, so a callback that opens or closes popups sees a
    /// list without it.
    /// </summary>
    private void ClosePopupAt(int index)
    {
        var entry = _popups[index];
        _popups.RemoveAt(index);
        ClearInteractionState(entry.Popup);
        entry.OnClosed?.Invoke();
    }

    /// <summary>
    /// Shows a modal dialog: closes all popups, clears the focus, dims the content and
    /// blocks the pointer input of everything below.
    /// </summary>
    public void ShowDialog(UiElement dialog, Action? onClosed = null)
    {
        // Popups are closed before the dialog is pushed, so no popup sits above a modal.
        CloseAllPopups();
        SetFocus(null);
        Attach(dialog, true);
        _dialogs.Add(new DialogEntry { Dialog = dialog, OnClosed = onClosed });
    }

    public void CloseDialog(UiElement dialog)
    {
        int index = _dialogs.FindIndex(entry => ReferenceEquals(entry.Dialog, dialog));
        if (index < 0) return;
        var entry = _dialogs[index];
        _dialogs.RemoveAt(index);
        // All popups close, including ones that belong to a dialog lower in the stack.
        CloseAllPopups();
        ClearInteractionState(dialog);
        // Focus is cleared only if it sat inside the closed dialog; focus elsewhere is kept.
        if (FocusedElement != null && IsInSubtree(dialog, FocusedElement))
            SetFocus(null);
        entry.OnClosed?.Invoke();
    }

    /// <summary>
    /// Currently open modal dialogs, bottom-most first.
    /// </summary>
    public IReadOnlyList<UiElement> OpenDialogs => _dialogs.Select(e => e.Dialog).ToArray();

    /// <summary>
    /// Currently open popup panels, bottom-most first. Empty while no popup is open.
    /// </summary>
    public IReadOnlyList<UiElement> OpenPopups => _popups.Select(e => e.Popup).ToArray();

    /// <summary>
    /// Labels of the topmost open popup that exposes rows. Empty when no popup is open or the
    /// topmost one has no labelled rows.
    /// </summary>
    public IReadOnlyList<string> PopupItemLabels
    {
        get
        {
            if (_popups.Count == 0) return Array.Empty<string>();
            var popup = _popups[^1].Popup;
            return popup switch
            {
                MenuPopup menu => menu.ItemLabels,
                IPopupItems them => them.ItemLabels,
                _ => Array.Empty<string>(),
            };
        }
    }

    /// <summary>
    /// The topmost open popup's rows. A popup that exposes items reports its item rows; any
    /// other popup reports its hit-testable children.
    /// </summary>
    public IReadOnlyList<UiElement> PopupItemRows => _popups.Count == 0
        ? Array.Empty<UiElement>()
        : _popups[^1].Popup is IPopupItems them
            ? them.ItemRows
            : _popups[^1].Popup.Children.Where(child => child.IsHitTestVisible).ToArray();

    /// <summary>Closes every open dialog (and the popups above them).</summary>
    public void CloseAllDialogs()
    {
        while (_dialogs.Count > 0)
            CloseDialog(_dialogs[^1].Dialog);
    }

    private void ClearInteractionState(UiElement subtreeRoot)
    {
        // Hover and press state inside a closed layer is cleared so later moves and releases are
        // not routed to a detached element.
        if (_hovered is { } hovered && IsInSubtree(subtreeRoot, hovered))
        {
            if (hovered.IsHovered)
            {
                hovered.IsHovered = false;
                hovered.OnPointerLeave();
            }
            _hovered = null;
        }
        if (_pressed is { } pressed && IsInSubtree(subtreeRoot, pressed))
        {
            pressed.IsPressed = false;
            _pressed = null;
        }
    }

    private static bool IsInSubtree(UiElement root, UiElement element)
    {
        if (ReferenceEquals(root, element)) return true;
        foreach (var child in root.Children)
            if (IsInSubtree(child, element)) return true;
        return false;
    }

    /// <summary>Raised on every pointer move with the new pointer position.</summary>
    public event Action<SKPoint>? PointerMoved;

    public void PointerMove(SKPoint position)
    {
        _pointerPosition = position;
        PointerMoved?.Invoke(position);
        // While a press is held, moves go only to the pressed element and hover does not change
        // until release.
        if (_pressed is { } captured)
        {
            captured.OnPointerMove(new PointerEvent(position, PointerButton.Left, KeyModifiers.None));
            return;
        }
        UpdateHover(position);
    }

    private void UpdateHover(SKPoint position)
    {
        var hit = FindHit(position);
        if (ReferenceEquals(hit, _hovered))
        {
            if (hit is { IsEffectivelyEnabled: true })
                hit.OnPointerMove(new PointerEvent(position, PointerButton.Left, KeyModifiers.None));
            ApplyCursor(hit);
            return;
        }
        if (_hovered is { IsHovered: true } previous)
        {
            previous.IsHovered = false;
            previous.OnPointerLeave();
        }
        _hovered = hit;
        // A new target restarts the countdown, and a broken suppression re-arms it (a stale
        // scroll must not veto every future hint).
        _hoverTime = 0f;
        // Moving onto a different control re-arms the tooltip that a press or scroll had
        // suppressed.
        _tooltipSuppressed = false;
        if (hit is { IsEffectivelyEnabled: true })
        {
            hit.IsHovered = true;
            hit.OnPointerEnter();
            hit.OnPointerMove(new PointerEvent(position, PointerButton.Left, KeyModifiers.None));
        }
        ApplyCursor(hit);
    }

    private void ApplyCursor(UiElement? hit)
    {
        // A disabled or empty target shows the default cursor; the service is only called when the
        // cursor changes.
        var cursor = hit is { IsEffectivelyEnabled: true } ? hit.Cursor : CursorType.Default;
        if (cursor != _appliedCursor)
        {
            CursorService?.SetCursor(cursor);
            _appliedCursor = cursor;
        }
    }

    public void PointerDown(PointerEvent e)
    {
        HideTooltip();
        // Light-dismiss only closes the topmost popup's *group*. The submenus it opened are the
        // group, so pressing on one of them leaves the whole tree open. A press outside every
        // member closes the lot.
        int light = _popups.FindLastIndex(entry => entry.LightDismiss);
        if (light >= 0)
        {
            int group = _popups[light].Group;
            bool memberHit = false;
            foreach (var entry in _popups)
                if (entry.Group == group && entry.Popup.FindElementAt(e.Position) != null)
                {
                    memberHit = true;
                    break;
                }
            if (!memberHit)
            {
                ClosePopupGroup(_popups[light].Popup);
                return;
            }
        }
        var hit = FindHit(e.Position);
        if (hit is { IsEffectivelyEnabled: false }) return;
        // A press inside a popup moves focus within that popup only.
        bool coveredByLayer = hit is not null && _popups.Any(entry => IsInSubtree(entry.Popup, hit));
        if (coveredByLayer)
        {
            foreach (var entry in _popups)
                if (IsInSubtree(entry.Popup, hit!))
                {
                    var target = entry.Popup.FindFocusableAt(e.Position);
                    if (target != null) { SetFocus(target); break; }
                }
        }
        else if (light < 0)
        {
            // With no light-dismiss popup open, the press focuses the focusable element under
            // it in the interactive layer (or clears the focus).
            SetFocus(InteractiveRoot?.FindFocusableAt(e.Position));
        }
        _pressed = hit;
        if (hit != null)
        {
            hit.IsPressed = true;
            hit.OnPointerDown(e);
            NotifyAncestorsOfPress(hit, e);
        }
    }

    /// <summary>
    /// Tells every element containing the hit — topmost layer first, leaf to root — that it
    /// received a local press. Menus and the like use this to close when a press lands on
    /// anything nested inside them. Children are visited topmost-first, so a press under two
    /// overlapping siblings notifies only the one actually hit.
    /// </summary>
    private void NotifyAncestorsOfPress(UiElement hit, PointerEvent e)
    {
        var chain = new List<UiElement>();
        foreach (var root in Roots())
        {
            if (TryCollectAncestors(root, hit, chain))
            {
                foreach (var element in chain)
                    element.OnDescendantPointerDown(e);
                return;
            }
        }
    }

    /// <summary>Interactive layer roots, topmost first: popups, dialogs, then the base scene.</summary>
    private IEnumerable<UiElement> Roots()
    {
        for (int i = _popups.Count - 1; i >= 0; i--)
            yield return _popups[i].Popup;
        for (int i = _dialogs.Count - 1; i >= 0; i--)
            yield return _dialogs[i].Dialog;
        if (Root is { } root)
            yield return root;
    }

    private static bool TryCollectAncestors(UiElement node, UiElement hit, List<UiElement> chain)
    {
        if (ReferenceEquals(node, hit)) return true;
        for (int i = node.Children.Count - 1; i >= 0; i--)
        {
            if (TryCollectAncestors(node.Children[i], hit, chain))
            {
                chain.Add(node);
                return true;
            }
        }
        return false;
    }

    public void PointerUp(PointerEvent e)
    {
        var captured = _pressed;
        if (captured == null) return;
        _pressed = null;
        captured.IsPressed = false;
        captured.OnPointerUp(e);
        // A click fires only if the release lands back on the pressed element; dragging off
        // cancels it.
        if (captured.HitTest(e.Position))
        {
            if (e.Button == PointerButton.Left)
                captured.OnClick();
            else if (e.Button == PointerButton.Right && _popups.Count == 0)
            {
                var target = InteractiveRoot;
                if (target != null) DispatchContextRequest(target, e);
            }
        }
        UpdateHover(e.Position);
    }

    /// <summary>Topmost-first delivery of a secondary click, mirroring PointerScroll.</summary>
    private bool DispatchContextRequest(UiElement element, PointerEvent e)
    {
        if (!element.IsEffectivelyEnabled) return false;
        // Children are tried last-to-first, so the topmost drawn sibling gets the request before
        // those below it and before the parent.
        for (int i = element.Children.Count - 1; i >= 0; i--)
            if (DispatchContextRequest(element.Children[i], e)) return true;
        if (!element.HitTest(e.Position)) return false;
        if (element.OnContextRequested(e)) return true;
        // Fallback: the element only carries menu entries.
        if (element.ContextMenu is { Count: > 0 } items)
        {
            OpenContextMenu(items, e.Position);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Opens a pointer-anchored menu of entries through the ordinary popup machinery. Does
    /// nothing for an empty list.
    /// </summary>
    public void OpenContextMenu(IReadOnlyList<MenuItem> items, SKPoint position)
    {
        if (items.Count == 0) return;
        OpenPopup(new MenuPopup(items, MenuPopup.MenuPlacement.AtPoint, point: position));
    }

    public void PointerScroll(SKPoint position, float delta)
        => PointerScroll(position, delta, 0f, KeyModifiers.None);

    public void PointerScroll(SKPoint position, float delta,
        float horizontalDelta, KeyModifiers modifiers)
    {
        HideTooltip();
        // Popups get the wheel first, then the interactive layer.
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            if (DispatchScroll(_popups[i].Popup, position, delta, horizontalDelta, modifiers))
                return;
        }
        if (InteractiveRoot is { } target)
            DispatchScroll(target, position, delta, horizontalDelta, modifiers);
    }

    /// <summary>
    /// Offers a wheel tick to the topmost-last child first, so a scrollable widget handles it
    /// (claiming it by returning true) before any ancestor: a list inside a scroll pane scrolls
    /// the list, and an outer page scrolls only once the inner list runs out of travel.
    /// Unclaimed ticks walk back up until some element scrolls.
    /// </summary>
    private static bool DispatchScroll(UiElement element, SKPoint position,
        float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        if (!element.IsEffectivelyEnabled) return false;
        for (int i = element.Children.Count - 1; i >= 0; i--)
        {
            if (DispatchScroll(element.Children[i], position, delta, horizontalDelta, modifiers))
                return true;
        }
        return element.HitTest(position) && element.OnScroll(delta, horizontalDelta, modifiers);
    }

    private UiElement? FindHit(SKPoint position)
    {
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var hit = _popups[i].Popup.FindElementAt(position);
            if (hit != null) return hit;
        }
        // Only the topmost modal dialog is interactive; the content below is blocked.
        if (_dialogs.Count > 0)
            return _dialogs[^1].Dialog.FindElementAt(position);
        return Root?.FindElementAt(position);
    }

    /// <summary>Topmost interactive layer: the modal dialog above everything, else the scene.</summary>
    private UiElement? InteractiveRoot =>
        _dialogs.Count > 0 ? _dialogs[^1].Dialog : Root;

    private void TickTooltip(float deltaSeconds)
    {
        // The countdown advances only while the hovered element carries a tooltip and no press or
        // scroll has suppressed it.
        if (!_tooltipSuppressed && _hovered?.Tooltip is not null)
            _hoverTime += deltaSeconds;
    }

    private void DrawTooltip(SKCanvas canvas)
    {
        if (_tooltipSuppressed || _hoverTime < TooltipDelay) return;
        string? text = _hovered?.Tooltip;
        if (string.IsNullOrEmpty(text)) return;
        // Fade in over TooltipFadeSeconds once the delay has passed.
        float veil = Math.Clamp((_hoverTime - TooltipDelay) / TooltipFadeSeconds, 0f, 1f);
        TooltipLayer.Draw(canvas, text, _pointerPosition, Root?.Bounds ?? SKRect.Empty, veil);
    }

    private void HideTooltip()
    {
        _tooltipSuppressed = true;
        _hoverTime = 0f;
    }
}
