using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Editable key/value pairs as two text boxes per row with an add row and delete.</summary>
public sealed class KeyValueGrid : Panel {
    private const float RowHeight = 30f;
    /// <summary>Smaller than the value text. The hint column's width comes from measuring the actual hints.</summary>
    private const float HintFontSize = 9.5f;

    [Description("Placeholder key text in the blank add-row.")]
    public string KeyPlaceholder { get; set; } = "key";
    [Description("Placeholder value text.")]
    public string ValuePlaceholder { get; set; } = "value";
    private readonly List<Row> _rows = [];
    private float _arrangedHeight;

    /// <summary>The widest measured hint fixes the column, so the fields of every row start together and none is wider than needed.</summary>
    private float HintColumn() {
        var width = 0f;
        using var font = Theme.Current.Typography.Font(HintFontSize);
        foreach (var row in _rows) {
            var hint = row.Hint;
            if (hint is { Length: > 0 }) width = Math.Max(width, font.MeasureText(hint));
        }
        // The 8 px is the gap OnDraw leaves between the value field and its hint. No hints means
        // no column is reserved.
        return width > 0f ? width + 8f : 0f;
    }

    public KeyValueGrid() { }

    /// <summary>Raised after any edit (add/remove/toggle/type) so hosts can react.</summary>
    [Description("Raised after any edit (add/remove/toggle/type) so hosts can react.")]
    public event Action? Changed;

    public IReadOnlyList<Row> Rows { get => _rows; set => SetRows(value ?? Array.Empty<Row>()); }

    /// <summary>The enabled rows with a non-blank key, trimmed — what a caller sends onward.</summary>
    public List<(string Key, string Value)> ActivePairs() =>
        _rows.Where(r => r.Enabled && r.Key.Trim().Length > 0).Select(r => (r.Key.Trim(), r.Value)).ToList();

    public void SetRows(IEnumerable<Row> rows) {
        _rows.Clear();
        // The given Row instances are stored as they are, so later edits change the caller's
        // objects.
        _rows.AddRange(rows);
        Rebuild();
    }

    /// <summary>The same rows minus every editing affordance: no toggle, no add-row, no type-in.</summary>
    [Description("Draw the rows as read-only facts: no ticks, no add-row, no delete.")]
    public bool IsReadOnly {
        get => _readOnly;
        // The editors read IsReadOnly only when they are built, so changing it needs new editors.
        set { _readOnly = value; Rebuild(); }
    }
    private bool _readOnly;

    private void Rebuild() {
        Children.Clear();
        for (var i = 0; i < _rows.Count; i++) Children.Add(new RowEditor(this, _rows[i]));
        if (!IsReadOnly) Children.Add(new RowEditor(this, null));  // the blank add-row
    }

    internal void CommitAddRow(Row row) {
        _rows.Add(row);
        // Only a fresh blank row is appended; a full Rebuild would discard the editor the user is
        // typing into, since Rebuild replaces every child.
        Children.Add(new RowEditor(this, null));  // a fresh blank below it
        Changed?.Invoke();
    }

    internal void Remove(Row row) {
        // Locked rows are never removed, whatever calls this.
        if (row.Locked) return;
        _rows.Remove(row);
        Rebuild();
        Changed?.Invoke();
    }

    internal void RaiseChanged() => Changed?.Invoke();

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? SKColors.Transparent;

    /// <summary>The right column's left edge, measured during <see cref="Layout"/> so every row's fields start there together.</summary>
    internal float HintColumnWidth { get; private set; }

    public override void Layout() {
        // The height the parent arranged, kept before SelfSize grows Bounds to the full content;
        // ClipRegion compares the two.
        _arrangedHeight = Bounds.Height;
        HintColumnWidth = HintColumn();
        var y = Bounds.Top;
        foreach (var child in Children) {
            child.ArrangeExact(SKRect.Create(Bounds.Left, y, Bounds.Width, RowHeight));
            y += RowHeight;
        }
        // Report the whole content height regardless of Bounds: rows grow without limit, so clipping is the frame's job, not this container's.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(RowHeight, y - Bounds.Top)));
        base.Layout();
    }

    /// <summary>The frame's visible region, or none when there is no frame — a grid embedded elsewhere draws and hits-tests in full, as a bare container should.</summary>
    private SKRect? ClipRegion =>
        _arrangedHeight > 0f && Bounds.Height > _arrangedHeight
            ? SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _arrangedHeight)
            : null;

    public override void Draw(SKCanvas canvas) {
        if (ClipRegion is not { } clip) { base.Draw(canvas); return; }
        canvas.Save();
        canvas.ClipRect(clip);
        base.Draw(canvas);
        canvas.Restore();
    }

    /// <summary>Hit tests match the draw clip: a point outside the visible region finds nothing.</summary>
    public override UiElement? FindElementAt(SKPoint point) =>
        ClipRegion?.Contains(point.X, point.Y) is false ? null : base.FindElementAt(point);

    /// <summary>One key/value pair. <see cref="Locked"/> keeps the key fixed; the value stays editable.</summary>
    public sealed class Row {
        public string Key = "", Value = "";
        public bool Locked;
        /// <summary>A checkbox before the key the user can uncheck to leave the row out without deleting it; only ticked rows are active.</summary>
        public bool Enabled = true;
        /// <summary>A caption shown faintly right of the value, read at draw time.</summary>
        public string? Hint;
    }

    /// <summary>
    /// One row: [✓ key value ✕]. The delete mark is drawn rather than taken from a glyph so it can never be tofu — press-and-release on it removes unless the row is locked.
    /// </summary>
    private sealed class RowEditor : UiElement {
        private readonly KeyValueGrid _owner;
        private Row? _row;  // null on the blank row until a keystroke commits it
        private float _pressX;
        private readonly CheckBox _enabled = new();
        private readonly TextBox _key = new() { FontSize = 12f };
        private readonly TextBox _value = new() { FontSize = 12f };

        public RowEditor(KeyValueGrid owner, Row? row) {
            _owner = owner;
            _row = row;
            Children.Add(_enabled);
            Children.Add(_key);
            Children.Add(_value);
            _enabled.IsChecked = row?.Enabled ?? true;
            _key.Text = row?.Key ?? "";
            _value.Text = row?.Value ?? "";
            _key.Placeholder = row == null ? owner.KeyPlaceholder : "";
            _value.Placeholder = row == null ? owner.ValuePlaceholder : "";
            _key.IsEnabled = row is not { Locked: true };
            // Read-only rows drop their controls so they neither draw nor take hits; DrawFacts
            // draws the row instead.
            if (owner.IsReadOnly) { Children.Clear(); _enabled.IsVisible = false; }
            // On the blank row a toggle only sets the box; its state is read at commit.
            _enabled.CheckedChanged += on => { if (_row is { } r) { r.Enabled = on; _owner.RaiseChanged(); } };
            _key.TextChanged += text => OnEdit(key: text);
            _value.TextChanged += text => OnEdit(value: text);
        }

        private void OnEdit(string? key = null, string? value = null) {
            if (_row == null) {
                // The blank row becomes real the moment it has any content; a cleared real row stays (removal is only ever the ✕).
                if ((key ?? _key.Text).Trim().Length == 0 && (value ?? _value.Text).Trim().Length == 0) return;
                // Only one field changed, so the other is read from its box.
                var row = new Row { Enabled = _enabled.IsChecked, Key = key ?? _key.Text, Value = value ?? _value.Text };
                _row = row;
                _owner.CommitAddRow(row);
                return;
            }
            // A null argument means that field was not the one edited.
            if (key != null) _row.Key = key;
            if (value != null) _row.Value = value;
            _owner.RaiseChanged();
        }

        protected internal override void OnPointerDown(PointerEvent e) => _pressX = e.Position.X;
        /// <summary>
        /// The press position decides, not the release, so a press that starts left of the cross
        /// never deletes. A press counts when it falls within 26 px of the right edge; the cross is
        /// centred 14 px in. For a row with Right = 400, that means X &gt; 374.
        /// </summary>
        protected internal override void OnClick() { if (!_owner.IsReadOnly && _row is { Locked: false } && _pressX > Bounds.Right - 26f) _owner.Remove(_row); }

        /// <summary>A read-only row's facts: key muted on the left, value bright to its right.</summary>
        private void DrawFacts(SKCanvas canvas, ThemeData theme) {
            if (_row is not { } row) return;
            using var font = theme.Typography.Font(12f);
            // The key takes 35% of the width, never under 60 px; for 300 px wide, that is 105.
            var nameWidth = Math.Max(60f, Bounds.Width * 0.35f);
            var baseline = Bounds.MidY + font.Size / 2.6f;
            using var keyPaint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            canvas.DrawText(Ellipsise(row.Key, nameWidth - 8f, font), Bounds.Left, baseline, font, keyPaint);
            using var paint = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            var fits = Ellipsise(row.Value, Bounds.Width - nameWidth, font);
            canvas.DrawText(fits, Bounds.Left + nameWidth, baseline, font, paint);
            // The full value as a tooltip when it is cut short.
            Tooltip = fits == row.Value ? null : row.Value;
        }

        /// <summary>The fitting prefix with "…" appended: character truncation, never a wrap.</summary>
        private static string Ellipsise(string text, float width, SKFont font) {
            // Empty text and text that already fits come back unchanged.
            if (text.Length == 0 || font.MeasureText(text) <= width) return text;
            const string mark = "…";
            for (var n = text.Length - 1; n > 0; n--) {
                var cut = text[..n] + mark;
                if (font.MeasureText(cut) <= width) return cut;
            }
            // When even one character plus "…" does not fit, the mark alone is returned, even
            // though it may overflow.
            return mark;
        }

        public override void Layout() {
            if (_owner.IsReadOnly) { base.Layout(); return; }
            const float checkWidth = 24f;
            var hint = _owner.HintColumnWidth;
            // Key and value split what is left after the 24 px tick column, the 24 px delete area,
            // the hint column and 18 px of gaps, with 40 px each as the floor. For example, 400 px
            // wide with no hints gives (400 − 24 − 24 − 18) / 2 = 167.
            var valueWidth = Math.Max(40f, (Bounds.Width - checkWidth - 24f - hint - 18f) / 2f);
            var y = Bounds.MidY - 13f;
            _enabled.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.MidY - 9f, 18f, 18f));
            _key.ArrangeExact(SKRect.Create(Bounds.Left + checkWidth, y, valueWidth, 26f));
            _value.ArrangeExact(SKRect.Create(Bounds.Left + checkWidth + valueWidth + 6f, y, valueWidth, 26f));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas) {
            var theme = Theme.Current;
            if (_owner.IsReadOnly) { DrawFacts(canvas, theme); return; }
            // The same rule as OnClick: no cross, and no delete, for locked rows or the blank row.
            if (_row is { Locked: false }) {
                using var paint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true, StrokeWidth = 1.4f, StrokeCap = SKStrokeCap.Round };
                var cx = Bounds.Right - 14f;
                canvas.DrawLine(cx - 4f, Bounds.MidY - 4f, cx + 4f, Bounds.MidY + 4f, paint);
                canvas.DrawLine(cx + 4f, Bounds.MidY - 4f, cx - 4f, Bounds.MidY + 4f, paint);
            }
            if (_row?.Hint is { Length: > 0 } hint) {
                // Smaller than the field text — it is a caption, not content — and right after the value.
                using var hintFont = theme.Typography.Font(HintFontSize);
                using var hintPaint = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
                canvas.DrawText(hint, _value.Bounds.Right + 8f, Bounds.MidY + 3.5f, hintFont, hintPaint);
            }
        }
    }
}
