// PropertyGrid — a WinForms-PropertyGrid-style inspector for any object. Every public
// read/writable property of the selected object becomes a row: a name label plus an
// inline editor picked by the property's type (NumericUpDown for numbers, a color
// swatch that pops out the ColorPicker, a DatePicker for DateOnly, a CheckBox for
// bool, a dropdown for enums). Rows regroup by declaring type so Control's own
// properties sit apart from (e.g.) Font's. [Description] supplies the blurb shown
// when a row is clicked.
using System.ComponentModel;
using System.Reflection;
using SkiaSharp;

namespace Ixrito;

public class PropertyGrid : Panel
{
    private const float RowHeight = 34f;
    private const float HeaderHeight = 26f;
    private const float DescriptionHeight = 58f;
    private readonly ScrollView _scroller;
    private readonly StackPanel _stack;
    private readonly TextBlock _description;
    private object? _selectedObject;
    private bool _building;

    [Description("Width share of the name column (0..1).")]
    public float NameColumnFraction { get; set; } = 0.42f;

    public PropertyGrid()
    {
        CornerRadius = 8f;
        _stack = new StackPanel { Spacing = 0, Padding = 6, StretchCross = true, AutoSize = true };
        _scroller = new ScrollView { Content = _stack, CornerRadius = 8, ContentInsetRight = 14 };
        _description = new TextBlock { FontSize = 12f, IsHitTestVisible = false };
        Children.Add(_scroller);
        Children.Add(_description);
        // With no object this shows the "No object selected" placeholder.
        Rebuild();
    }

    [Description("The object being inspected; setting it rebuilds the rows.")]
    public object? SelectedObject
    {
        get => _selectedObject;
        set
        {
            // Assigning the same instance again does nothing, so a caller that needs re-read
            // values must call Refresh instead.
            if (ReferenceEquals(_selectedObject, value)) return;
            _selectedObject = value;
            Rebuild();
        }
    }

    // Fires with the property name after an editor commits a change.
    [Description("Raised after an editor writes a property, with the property name.")]
    public event Action<string>? PropertyValueChanged;

    // Re-read every property's value into its editor. Rows don't poll their object, so an
    // owner that mutates a selected object's properties behind the grid's back (a gizmo
    // drag, an undo) calls this to keep the editors in step with the real values.
    public void Refresh() => Rebuild();

    // --- View projection (declared early; Rebuild below uses them) ---
    // A view can show only a property subset and swap a property's dropdown choices,
    // without a subclass. Left as null = show all / the property's own editor.
    public Func<string, bool>? PropertyVisible { get; set; }
    public Func<string, List<string>?>? PropertyChoices { get; set; }
    // Tint+glyph for a reflected-type group header (e.g. Button → button glyph in its
    // family tint), so the sections read semantically; null for an unknown type.
    public Func<string, (IconGlyph Icon, SKColor Color)?>? GroupStyle { get; set; }
    // Caption drawn above the groups (e.g. "ALL PROPERTIES"); null = none.
    [Description("Optional caption drawn above the reflected groups (e.g. \"ALL PROPERTIES\"); null draws none.")]
    public string? HeaderText { get; set; }
    // Chromeless drops the card's own background/border/rounding so the host (e.g. a
    // side drawer) supplies the surface uniformly across panel and property list.
    [Description("True renders without the card chrome (background, border, radius) — for embedding flush inside a drawer or panel that provides its own surface.")]
    public bool Chromeless { get; set; }

    protected override SKColor ResolveBackground(ThemeData theme) =>
        Chromeless ? SKColors.Transparent : Background ?? (IsEffectivelyEnabled ? theme.Color.Surface : theme.Color.ControlDisabled);

    public override void Layout()
    {
        // Height is clamped at 0 when the grid is shorter than the 58 description strip.
        _scroller.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, MathF.Max(0f, Bounds.Height - DescriptionHeight)));
        // The description sits compact just above the slot's bottom edge, not down in it.
        _description.ArrangeExact(SKRect.Create(Bounds.Left + 12, Bounds.Bottom - DescriptionHeight + 8, Bounds.Width - 24, _description.Bounds.Height));
        base.Layout();
    }

    // Clip everything drawn by the grid (including the scroller's rows) to its bounds.
    public override void Draw(SKCanvas canvas)
    {
        canvas.Save();
        // Rows scrolled out of view or spilling sideways would otherwise paint beyond the grid.
        canvas.ClipRect(Bounds, SKClipOperation.Intersect);
        base.Draw(canvas);
        canvas.Restore();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var theme = Theme.Current;
        // Hairline above the description strip.
        using var line = new SKPaint { Color = IsEffectivelyEnabled ? theme.Color.Border : theme.Color.BorderDisabled, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true };
        // Chromeless still draws the divider — the host owns only the outer surface, not
        // this panel's internal description strip.
        if (!Chromeless) canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, line);
        // The divider sits exactly at the top of the description strip, matching the scroller's
        // bottom edge.
        canvas.DrawLine(Bounds.Left, Bounds.Bottom - DescriptionHeight, Bounds.Right, Bounds.Bottom - DescriptionHeight, line);
    }

    private void ShowDescription(PropertyInfo property)
    {
        var blurb = property.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "(no description)";
        _description.Text = $"{property.Name} — {blurb}";
    }

    // Generic property write + the description + change notification; the rows call this so
    // the headless tests can drive it too.
    private void SetValue(PropertyInfo property, object? value)
    {
        // Rebuild creates editors and sets their starting values (SelectedIndex, Value, Text,
        // IsChecked), which can raise their change events. This guard stops those from writing the
        // just-read value back and firing PropertyValueChanged while rows are built. It also drops
        // writes when no object is selected.
        if (_building || _selectedObject is null) return;
        try
        {
            property.SetValue(_selectedObject, value);
            PropertyValueChanged?.Invoke(property.Name);
            ShowDescription(property);
        }
        catch (Exception e) when (e is TargetInvocationException or ArgumentException)
        {
            // A throwing setter arrives wrapped in TargetInvocationException, so its
            // InnerException carries the useful message. A wrong-typed value is a bare
            // ArgumentException with no inner exception.
            _description.Text = $"{property.Name} — could not set: {(e.InnerException ?? e).Message}";
        }
    }

    // Test/headless hook: set a property on the selected object through the same path the
    // editors use (so validation + change notification included).
    public bool SetValueForTest(string propertyName, object? value)
    {
        if (_selectedObject is null) return false;
        var prop = _selectedObject.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (prop is null || !prop.CanWrite) return false;
        SetValue(prop, value);
        return true;
    }

    private void Rebuild()
    {
        _building = true;
        _stack.Children.Clear();
        _description.Text = "";
        if (_selectedObject is null)
        {
            _stack.Children.Add(new Label
            {
                Text = "No object selected",
                FontSize = 13f,
                Color = Theme.Current.Color.TextMuted,
                IsHitTestVisible = false,
                Bounds = SKRect.Create(0, 0, 0, 30),
            });
            // Clear the flag on this early return too, or every later SetValue would be ignored.
            _building = false;
            return;
        }

        // A caption above the reflected groups.
        if (HeaderText is { Length: > 0 })
            _stack.Children.Add(new Label
            {
                Text = HeaderText,
                FontSize = 11f,
                Color = Theme.Current.Color.TextMuted,
                IsHitTestVisible = false,
                Bounds = SKRect.Create(0, 0, 0, HeaderHeight),
            });

        // Walk the type chain from the most derived type down to the base; each declaring
        // type gets a group header.
        var type = _selectedObject.GetType();
        var groups = new List<Type>();
        // Goes from the most derived type to the base. System.Object is never a group, and a group
        // with no visible properties gets no header.
        for (var t = type; t is not null && t != typeof(object); t = t.BaseType) groups.Add(t);
        foreach (var group in groups)
        {
            // DeclaredOnly makes each property appear once, under the type that declares it.
            // Indexers are skipped because GetValue without index arguments would throw. Get-only
            // properties stay and show as read-only rows.
            var props = group.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => PropertyVisible?.Invoke(p.Name) ?? true).ToList();
            if (props.Count == 0) continue;
            _stack.Children.Add(new GroupHeader(group.Name, GroupStyle?.Invoke(group.Name))
            {
                Bounds = SKRect.Create(0, 0, 0, HeaderHeight),
            });
            foreach (var property in props)
                _stack.Children.Add(new PropertyRow(this, property) { Bounds = SKRect.Create(0, 0, 0, RowHeight) });
        }
        _building = false;
    }

    // A List<T> of a concrete model class from this assembly (not a UiElement, with a
    // parameterless constructor) gets an "Edit…" CollectionEditor; anything else keeps
    // its read-only "List<T> (n)" row.
    private static Type? ModelListItemType(Type type)
    {
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(List<>)) return null;
        var item = type.GetGenericArguments()[0];
        // Only non-abstract, parameterless-constructible classes from this assembly that are not
        // UiElements qualify, because Add creates items with Activator.CreateInstance.
        return item.IsClass && !item.IsAbstract && item != typeof(string)
               && item.Assembly == typeof(UiElement).Assembly
               && !typeof(UiElement).IsAssignableFrom(item)
               && item.GetConstructor(Type.EmptyTypes) is not null
            ? item : null;
    }

    // The inline editor for a property's type; null = read-only row.
    private UiElement? CreateEditor(PropertyInfo property)
    {
        Button Editor(string summary, Action<Button> open)
        {
            var button = new Button { Text = summary, FontSize = 12f, Bounds = SKRect.Create(0, 0, 0, 28) };
            button.Clicked += () => open(button);
            return button;
        }
        var target = _selectedObject;
        if (property.PropertyType == typeof(List<string>) && property.GetValue(target) is List<string> strings)
            return Editor($"Edit… ({strings.Count})", trigger => OpenStringListEditor(property, strings, trigger));
        if (ModelListItemType(property.PropertyType) is { } itemType && property.GetValue(target) is System.Collections.IList models)
            return Editor($"Edit… ({models.Count})", trigger => OpenCollectionEditor(property, models, itemType, trigger));
        // The list editors are handled before this check because they edit the list instance in
        // place. A get-only List property still gets an "Edit…" button; any other get-only or
        // non-public-setter property becomes a read-only row.
        if (!property.CanWrite || property.SetMethod?.IsPublic != true) return null;
        var propertyType = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        var current = property.GetValue(target);

        if (underlying == typeof(bool))
        {
            // A null bool shows as unchecked.
            var check = new CheckBox { IsChecked = current is bool b && b, Bounds = SKRect.Create(0, 0, 24, 24) };
            check.CheckedChanged += on => SetValue(property, on);
            return check;
        }
        if (underlying.IsEnum)
        {
            var values = Enum.GetValues(underlying).Cast<object>().Distinct().ToList();
            var dropdown = new ComboBox { FontSize = 12.5f, Bounds = SKRect.Create(0, 0, 0, 28) };
            // Names callers use for the same member share its value; each value shows under the
            // name declared first, which ToString does not promise.
            var declared = underlying.GetFields(BindingFlags.Public | BindingFlags.Static)
                .GroupBy(f => f.GetValue(null)!).ToDictionary(g => g.Key, g => g.First().Name);
            dropdown.Items.AddRange(values.Select(v => declared.TryGetValue(v, out var name) ? name : v.ToString() ?? ""));
            // Gives -1, so nothing is selected, for a value that is not exactly one declared
            // member, such as a combination of flags.
            dropdown.SelectedIndex = current is null ? -1 : values.FindIndex(v => v.Equals(current));
            dropdown.SelectionChanged += i => SetValue(property, values[i]);
            return dropdown;
        }
        if (underlying == typeof(int) || underlying == typeof(float) || underlying == typeof(double))
        {
            // A nullable numeric (e.g. StackPanel.AutoSize) edits as a text box where the box
            // IS the state — empty = the theme/adaptive default (SetValue(null)); a number =
            // a fixed value — instead of a NumericUpDown, which has no "empty" state.
            if (propertyType != underlying)
            {
                var tb = new TextBox { FontSize = 12.5f, Placeholder = "(theme)" };
                // For example 12.345 shows as "12.35" and 3 as "3". An int property is formatted
                // through float too.
                tb.Text = current is null ? "" : System.Convert.ToSingle(current).ToString("0.##");
                tb.Bounds = SKRect.Create(0, 0, 0, 28);
                // Text that does not parse leaves the property unchanged, and the box keeps the
                // typed text. Clearing the box writes null.
                tb.TextChanged += text =>
                {
                    var s = text.Trim();
                    if (s.Length == 0)
                        SetValue(property, null);
                    else if (float.TryParse(s, out var v)
                             && (underlying != typeof(int) || (v >= int.MinValue && v < int.MaxValue)))
                        SetValue(property, System.Convert.ChangeType(v, underlying!));
                };
                return tb;
            }
            // Numbers are limited to ±1,000,000. Ints show 0 decimals and the others show 2, so a
            // stored double shows at float precision.
            var numeric = new NumericUpDown { Minimum = -1e6f, Maximum = 1e6f };
            numeric.Decimals = underlying == typeof(int) ? 0 : 2;
            numeric.Value = current is null ? 0f : System.Convert.ToSingle(current);
            numeric.Bounds = SKRect.Create(0, 0, 0, 28);
            numeric.ValueChanged += v => SetValue(property, System.Convert.ChangeType(v, underlying!));
            return numeric;
        }
        if (underlying == typeof(string))
        {
            // String enums (NavStyle, Illustration) edit as a dropdown of their known
            // values, not a free-text box; PropertyChoices lets a view supply the set.
            var choices = PropertyChoices?.Invoke(property.Name);
            if (choices is { Count: > 0 })
            {
                var dropdown = new ComboBox { FontSize = 12.5f, Bounds = SKRect.Create(0, 0, 0, 28) };
                dropdown.Items.AddRange(choices);
                // A current value that is not among the choices, or is null, gives -1, so nothing
                // is selected.
                dropdown.SelectedIndex = choices.IndexOf(current as string ?? "");
                // Ignores -1 and out-of-range indices, so clearing the selection never writes.
                dropdown.SelectionChanged += i => { if (i >= 0 && i < choices.Count) SetValue(property, choices[i]); };
                return dropdown;
            }
            var box = new TextBox { FontSize = 12.5f };
            box.Text = current as string ?? "";
            box.Bounds = SKRect.Create(0, 0, 0, 28);
            box.TextChanged += text => SetValue(property, text);
            return box;
        }
        if (underlying == typeof(SKColor))
            return new ColorEditor(this, property, nullable: propertyType != underlying);
        if (underlying == typeof(DateOnly))
        {
            // A null date shows no selection.
            var date = new DatePicker { SelectedDate = current as DateOnly?, Bounds = SKRect.Create(0, 0, 0, 28) };
            date.SelectedDateChanged += d => SetValue(property, d);
            return date;
        }
        return null;
    }

    // A modal List<string> editor: one item per line in a text area, applied on OK (and
    // written back to the source list in place, so the property's own getter list updates).
    private void OpenStringListEditor(PropertyInfo property, List<string> items, Button trigger)
    {
        if (Scene is null) return;
        var area = new TextArea { Text = string.Join("\n", items), Bounds = SKRect.Create(0, 0, 0, 200) };
        var dialog = new Dialog { Title = $"{property.Name} — one item per line", Width = 380, Content = area };
        var cancel = new Button { Text = "Cancel" };
        cancel.Clicked += () => dialog.Close();
        var ok = new Button { Text = "OK" };
        ok.Clicked += () =>
        {
            // Refills the same List instance rather than assigning a new one. This is why a
            // property with no setter can still be edited.
            items.Clear();
            // CR is trimmed so CRLF text splits cleanly. Empty lines are dropped, so an item
            // cannot be an empty string. Cancel leaves the list untouched.
            items.AddRange(area.Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
            trigger.Text = $"Edit… ({items.Count})";
            dialog.Close();
            PropertyValueChanged?.Invoke(property.Name);
        };
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(ok);
        Scene.ShowDialog(dialog, null);
    }

    /// <summary>A group header: optionally a family/type glyph in its tint, then the
    /// group name in caption scale.</summary>
    private sealed class GroupHeader : UiElement
    {
        private readonly string _name;
        private readonly (IconGlyph Icon, SKColor Color)? _style;
        public GroupHeader(string name, (IconGlyph Icon, SKColor Color)? style)
        {
            _name = name;
            _style = style;
            IsHitTestVisible = false;
        }
        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var font = theme.Typography.Font(12f);
            // Ascent is negative, so this centres the glyphs on MidY. For example ascent -11 and
            // descent 3 put the baseline 4 below the middle.
            float x = Bounds.Left, baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            var textColor = theme.Color.TextMuted;
            if (_style is { } style)
            {
                IconRenderer.Draw(canvas, style.Icon,
                    SKRect.Create(x, Bounds.MidY - 7f, 14f, 14f), style.Color, 1.5f);
                x += 20f;
                textColor = style.Color;
            }
            using var text = new SKPaint { Color = textColor, IsAntialias = true };
            canvas.DrawText(_name, x, baseline, SKTextAlign.Left, font, text);
        }
    }

    /// <summary>A collection editor — the WinForms CollectionEditor analog: a list of
    /// items with Add/Remove/Up/Down, and a live PropertyGrid for the selected item.
    /// Generic over the concrete item type (reflection picks its properties).</summary>
    private sealed class CollectionEditorPane : UiElement
    {
        private readonly System.Collections.IList _items;
        private readonly Type _itemType;
        private readonly ListBox _list = new() { FontSize = 12.5f };
        private readonly PropertyGrid _grid = new();
        private readonly Button _add = SmallButton("Add"), _remove = SmallButton("Remove"),
                                _up = SmallButton("↑"), _down = SmallButton("↓");
        private static Button SmallButton(string text) => new() { Text = text, FontSize = 11.5f };

        public CollectionEditorPane(System.Collections.IList items, Type itemType)
        {
            _items = items;
            _itemType = itemType;
            Bounds = SKRect.Create(0, 0, 0, 340);
            Children.Add(_list);
            Children.Add(_add);
            Children.Add(_remove);
            Children.Add(_up);
            Children.Add(_down);
            Children.Add(_grid);
            _list.SelectionChanged += index =>
                _grid.SelectedObject = index >= 0 && index < _items.Count ? _items[index] : null;
            _add.Clicked += () =>
            {
                _items.Add(Activator.CreateInstance(_itemType)!);
                RefreshList(_items.Count - 1);
            };
            _remove.Clicked += () =>
            {
                var i = _list.SelectedIndex;
                // After a removal the same index stays selected; removing the last item selects
                // the new last one, or -1 when the list is empty.
                if (i >= 0 && i < _items.Count) { _items.RemoveAt(i); RefreshList(Math.Min(i, _items.Count - 1)); }
            };
            _up.Clicked += () => Move(-1);
            _down.Clicked += () => Move(1);
            // The list's row text follows edits to the selected item.
            _grid.PropertyValueChanged += _ => RefreshList(_list.SelectedIndex);
            RefreshList(_items.Count > 0 ? 0 : -1);
        }

        private void Move(int delta)
        {
            var i = _list.SelectedIndex;
            var to = i + delta;
            // Moving past either end does nothing, as does moving with no selection.
            if (i < 0 || i >= _items.Count || to < 0 || to >= _items.Count) return;
            var item = _items[i]!;
            _items.RemoveAt(i);
            _items.Insert(to, item);
            RefreshList(to);
        }

        private void RefreshList(int select)
        {
            _list.Items.Clear();
            foreach (var item in _items) _list.Items.Add(DisplayText(item));
            // Clamps to the last item. An empty list or a requested -1 leaves nothing selected and
            // the inner grid empty.
            _list.SelectedIndex = Math.Min(select, _items.Count - 1);
            _grid.SelectedObject = _list.SelectedIndex >= 0 ? _items[_list.SelectedIndex] : null;
        }

        private string DisplayText(object? item)
        {
            foreach (var name in new[] { "Text", "Header", "Id" })
                if (_itemType.GetProperty(name)?.GetValue(item) is string s && s.Length > 0) return s;
            return _itemType.Name;
        }

        protected override void OnDraw(SKCanvas canvas) { }

        public override void Layout()
        {
            // Four 48-wide buttons with three 6-wide gaps take 210, the same width as the list
            // above them.
            float buttonsY = Bounds.Bottom - HeaderHeight, buttonWidth = 48f;
            _list.Arrange(SKRect.Create(Bounds.Left, Bounds.Top, 210f, Bounds.Height - HeaderHeight - 6f));
            float x = Bounds.Left;
            foreach (var button in new[] { _add, _remove, _up, _down })
            {
                button.Arrange(SKRect.Create(x, buttonsY, buttonWidth, HeaderHeight));
                x += buttonWidth + 6f;
            }
            // The inner grid fills what is left right of the 210 list and a 10 gap. Its width is
            // clamped at 0 in a narrow pane.
            _grid.Arrange(SKRect.Create(Bounds.Left + 210f + 10f, Bounds.Top,
                                        Math.Max(0f, Bounds.Width - 210f - 10f), Bounds.Height));
            base.Layout();
        }
    }

    // One reflected-model collection: "Edit… (n)" opening a CollectionEditorPane.
    private void OpenCollectionEditor(PropertyInfo property, System.Collections.IList items, Type itemType, Button trigger)
    {
        if (Scene is null) return;
        var pane = new CollectionEditorPane(items, itemType);
        var dialog = new Dialog { Title = $"{property.Name} — {itemType.Name} collection", Width = 600, Content = pane };
        var done = new Button { Text = "Done" };
        done.Clicked += () =>
        {
            trigger.Text = $"Edit… ({items.Count})";
            dialog.Close();
            PropertyValueChanged?.Invoke(property.Name);
        };
        dialog.Buttons.Add(done);
        Scene.ShowDialog(dialog, null);
    }

    /// <summary>A property row: name label + the inline editor in the right column.</summary>
    private sealed class PropertyRow : UiElement
    {
        private readonly PropertyGrid _owner;
        private readonly PropertyInfo _property;
        private readonly UiElement? _editor;

        public PropertyRow(PropertyGrid owner, PropertyInfo property)
        {
            _owner = owner;
            _property = property;
            _editor = owner.CreateEditor(property);
            if (_editor is not null) Children.Add(_editor);
        }

        /// <summary>
        /// For example a 300-wide row with fraction 0.42 gives a 126-wide name column.
        /// </summary>
        private float NameWidth => Bounds.Width * _owner.NameColumnFraction;

        public override void Layout()
        {
            if (_editor is { } editor)
            {
                float height = editor.Bounds.Height > 0 ? editor.Bounds.Height : 28f;
                // Checkboxes keep their 24 width; other editors take the rest of the row less 6.
                // Height falls back to 28 when the editor has none.
                float width = editor is CheckBox ? 24f : Bounds.Width - NameWidth - 6f;
                editor.ArrangeExact(SKRect.Create(Bounds.Left + NameWidth + 2, Bounds.MidY - height / 2, width, height));
            }
            base.Layout();
        }

        protected internal override void OnClick() => _owner.ShowDescription(_property);

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using (var font = theme.Typography.Font(12.5f))
            {
                float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                canvas.Save();
                canvas.ClipRect(new SKRect(Bounds.Left, Bounds.Top, Bounds.Left + NameWidth - 4, Bounds.Bottom), SKClipOperation.Intersect);
                using var text = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
                canvas.DrawText(_property.Name, Bounds.Left + 6, baseline, SKTextAlign.Left, font, text);
                canvas.Restore();
                // Read-only rows show their value as text.
                if (_editor is null && _owner._selectedObject is { } target)
                {
                    string shown;
                    try { shown = FormatReadOnly(_property.GetValue(target), _property.PropertyType); }
                    catch (TargetInvocationException) { shown = "…"; }
                    canvas.Save();
                    canvas.ClipRect(new SKRect(Bounds.Left + NameWidth, Bounds.Top, Bounds.Right - 4, Bounds.Bottom), SKClipOperation.Intersect);
                    using var value = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
                    canvas.DrawText(shown, Bounds.Left + NameWidth + 4, baseline, SKTextAlign.Left, font, value);
                    canvas.Restore();
                }
            }
            using var divider = new SKPaint { Color = theme.Color.Border.WithAlpha(80), StrokeWidth = 1f };
            canvas.DrawLine(Bounds.Left, Bounds.Bottom, Bounds.Right, Bounds.Bottom, divider);
        }

        // Lists show their item type and count; anything else its ToString.
        private static string FormatReadOnly(object? value, Type type)
        {
            if (value is null) return "null";
            if (value is System.Collections.IList list)
            {
                var item = type.IsGenericType ? type.GetGenericArguments()[0].Name : "?";
                return $"List<{item}> ({list.Count})";
            }
            return value.ToString() ?? "null";
        }
    }

    /// <summary>Hex text box + swatch button that pops the ColorPicker (or, when nullable,
    /// allows clearing back to null).</summary>
    private sealed class ColorEditor : UiElement
    {
        private readonly PropertyGrid _owner;
        private readonly PropertyInfo _property;
        private readonly bool _nullable;
        private readonly TextBox _hex;
        private readonly Flyout _flyout;
        private readonly ColorPicker _picker;
        private SKPoint _lastPress;

        public ColorEditor(PropertyGrid owner, PropertyInfo property, bool nullable)
        {
            _owner = owner;
            _property = property;
            _nullable = nullable;
            Bounds = SKRect.Create(0, 0, 0, 28);
            var current = CurrentColor();
            _hex = new TextBox { FontSize = 12f, Text = current?.ToString() ?? "", Placeholder = nullable ? "(theme)" : "#AARRGGBB" };
            _hex.Submitted += ApplyHex;
            Children.Add(_hex);
            _picker = new ColorPicker { Color = current ?? Theme.Current.Color.Accent, Bounds = SKRect.Create(0, 0, 260, 140) };
            _picker.ColorChanged += color =>
            {
                owner.SetValue(property, System.Convert.ChangeType(color, typeof(SKColor)));
                _hex.Text = color.ToString();
            };
            _flyout = new Flyout { Content = _picker };
        }

        private SKColor? CurrentColor() => _owner._selectedObject is { } target ? _property.GetValue(target) as SKColor? : null;

        private void ApplyHex(string text)
        {
            text = text.Trim();
            // An empty box clears only a nullable color. Text that fails to parse leaves the value
            // unchanged and the text as typed.
            if (text.Length == 0 && _nullable) { _owner.SetValue(_property, null); return; }
            if (SKColor.TryParse(text, out var color))
            {
                _owner.SetValue(_property, color);
                _hex.Text = color.ToString();
            }
        }

        private SKRect SwatchRect => SKRect.Create(Bounds.Left, Bounds.MidY - 11, 24, 22);

        public override void Layout()
        {
            _hex.ArrangeExact(SKRect.Create(Bounds.Left + 30, Bounds.Top, MathF.Max(40, Bounds.Width - 30), Bounds.Height));
            base.Layout();
        }

        protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;

        protected internal override void OnClick()
        {
            // OnClick carries no position, so the press point saved in OnPointerDown decides
            // whether the click hit the swatch. Clicks elsewhere go to the hex box.
            if (!SwatchRect.Contains(_lastPress.X, _lastPress.Y)) return;
            // Reloads the picker each time it opens, so changes made outside the grid appear.
            _picker.Color = CurrentColor() ?? Theme.Current.Color.Accent;
            _flyout.ShowAt(this);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var rect = SwatchRect;
            using var paint = new SKPaint { IsAntialias = true };
            var current = CurrentColor();
            if (current is { } color)
            {
                paint.Color = color;
                canvas.DrawRoundRect(rect, 4, 4, paint);
            }
            else
            {
                paint.Color = theme.Color.SurfaceHover;
                canvas.DrawRoundRect(rect, 4, 4, paint);
                paint.Color = theme.Color.TextMuted;
                paint.StrokeWidth = 1.2f;
                canvas.DrawLine(rect.Left + 3, rect.Bottom - 3, rect.Right - 3, rect.Top + 3, paint);
            }
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1f;
            paint.Color = theme.Color.Border;
            canvas.DrawRoundRect(rect, 4, 4, paint);
        }
    }
}
