using System.Collections;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>One thing an endpoint can be: a kind name, how the choice box reads it, the rows to pick a record
/// among, and how each reads. A page declares its kinds in its own vocabulary. A kind with no rows yet recovers
/// when they arrive.</summary>
public sealed class EndpointKind
{
    public EndpointKind(string kind, string? label = null, IEnumerable<object>? rows = null, string composedLabel = "", string idField = "_id")
    {
        // A blank kind is rejected because kinds are matched by ordinal string equality and a
        // blank one could never be picked meaningfully.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        Kind = kind;
        // Falls back to the kind itself, so the choice box always has non-blank text for each
        // kind.
        Label = string.IsNullOrWhiteSpace(label) ? kind : label!;
        if (rows is not null)
            Rows.AddRange(rows);
        ComposedLabel = composedLabel ?? "";
        // A blank id field falls back to "_id", the same as the parameter default.
        IdField = string.IsNullOrWhiteSpace(idField) ? "_id" : idField;
    }

    public string Kind { get; }

    /// <summary>How the choice box reads them — the label, or the kind itself when none were given.</summary>
    public string Label { get; }

    public List<object> Rows { get; } = [];

    /// <summary>How each row reads in the lookup, as LookupBox.DisplayTemplate.</summary>
    public string ComposedLabel { get; }

    /// <summary>The field whose value an id reads by (LookupBox.IdField); "_id" when none was given.</summary>
    public string IdField { get; }
}

/// <summary>A record-endpoint field: a choice box picks the kind, a LookupBox picks a record among that kind's
/// rows. The value crosses as the { kind, id } pair. Nothing here owns the rows — a page loads them and hands
/// them over with SetRows, so several endpoint fields share one fetch.
///
/// A value whose kind this picker does not offer holds whole (the box shows its kind) and <see cref="Refusal"/>
/// says why; the held value stays untouched until the user chooses a kind.</summary>
public class EndpointPicker : UiElement
{
    public const float DefaultKindWidth = 110f;
    public const float Gap = 8f;
    public const float LineSpacing = 4f;
    public const float LineFontSize = 11.5f;
    public const float LineHeight = 16f;

    private readonly HeldKindBox _kindBox = new() { Placeholder = "Kind" };
    private readonly LookupBox _lookup = new();
    private readonly TextBlock _line = new() { FontSize = LineFontSize, IsHitTestVisible = false, IsVisible = false };
    private readonly List<EndpointKind> _kinds = [];
    private EndpointValue? _value;
    /// <summary>
    /// True while the picker itself moves the boxes, so the SelectionChanged handlers skip those
    /// changes and raise no ValueChanged for them.
    /// </summary>
    private bool _applying;

    /// <summary>Width of the kind box; the lookup takes the rest.</summary>
    [Description("Width of the kind box; the lookup takes the rest.")]
    public float KindWidth { get; set; } = DefaultKindWidth;

    /// <summary>The line under the boxes, supplied by the page (a terminal's port). Empty hides it.</summary>
    [Description("The line under the boxes, supplied by the page (a terminal's port). Empty hides it.")]
    public string DerivedText { get; set; } = "";

    /// <summary>Take the standard control height (plus the line under it when shown), leaving width to the container.</summary>
    [Description("Take the standard control height (plus the line under it when shown), leaving width to the container.")]
    public bool AutoSize { get; set; }

    /// <summary>Text the kind box shows while no kind is chosen.</summary>
    [Description("Text the kind box shows while no kind is chosen.")]
    public string KindPlaceholder { get => _kindBox.Placeholder; set => _kindBox.Placeholder = value; }

    /// <summary>Text the lookup shows while no record is picked.</summary>
    [Description("Text the lookup shows while no record is picked.")]
    public string Placeholder { get => _lookup.Placeholder; set => _lookup.Placeholder = value; }

    /// <summary>The held { kind, id }; null when nothing is chosen.</summary>
    [Description("The held { kind, id }; null when nothing is chosen.")]
    public EndpointValue? Value
    {
        get => _value;
        set
        {
            // A value with an empty kind is stored as null, so a held value always has a non-empty
            // Kind.
            _value = value is { Kind.Length: > 0 } ? value : null;
            _applying = true;
            try { Show(_value); }
            finally { _applying = false; }
        }
    }

    public IReadOnlyList<EndpointKind> Kinds => _kinds;

    /// <summary>Draws both boxes with the failure border — a required endpoint that is missing.</summary>
    [Description("Draws both boxes with the failure border — a required endpoint that is missing.")]
    public bool IsError { get; set; }

    /// <summary>Why the held value is refused (a stored kind this page does not offer); null when it is not.</summary>
    [Description("Why the held value is refused (a stored kind this page does not offer); null when it is not.")]
    public string? Refusal { get; private set; }

    public ComboBox KindBox => _kindBox;

    public LookupBox Lookup => _lookup;

    /// <summary>Fires with the new { kind, id } on pick.</summary>
    public event Action<EndpointValue?>? ValueChanged;

    public EndpointPicker()
    {
        Children.Add(_kindBox);
        Children.Add(_lookup);
        Children.Add(_line);
        _lookup.IsEnabled = false;
        _kindBox.SelectionChanged += OnKindPicked;
        _lookup.SelectionChanged += OnRecordPicked;
    }

    /// <summary>Installs the kinds this page offers, in box order, and re-shows the held value against them.</summary>
    /// <param name="kinds">The kinds, in box order.</param>
    public void SetKinds(IEnumerable<EndpointKind> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        _kinds.Clear();
        _kinds.AddRange(kinds);
        _applying = true;
        try
        {
            _kindBox.Items.Clear();
            // Items are added in the same order as _kinds, so a box index is also an index into
            // _kinds.
            _kindBox.Items.AddRange(_kinds.Select(k => k.Label));
            Show(_value);
        }
        finally { _applying = false; }
    }

    /// <summary>Supplies a kind's rows — the page fetches them once and shares them across fields; a held value
    /// of that kind that had no rows yet recovers by re-showing the held id.</summary>
    /// <param name="kind">Which kind the rows belong to.</param>
    /// <param name="rows">The kind's rows.</param>
    public void SetRows(string kind, IEnumerable<object> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var entry = KindOf(kind);
        // Rows for a kind this picker does not offer are ignored without error.
        if (entry is null)
            return;
        entry.Rows.Clear();
        entry.Rows.AddRange(rows);
        // Only when the held value is of this kind is the lookup rebound; otherwise the rows are
        // only stored for later use by Swap.
        if (_value?.Kind == kind)
        {
            _applying = true;
            try
            {
                _lookup.Rows.Clear();
                _lookup.Rows.AddRange(entry.Rows);
                // Re-applying the held id lets a value set before its rows arrived select its
                // record now.
                _lookup.SelectedId = _value.Value.Id;
            }
            finally { _applying = false; }
        }
    }

    /// <summary>The row the lookup holds now, or null when none is picked or the held kind is refused.</summary>
    public object? SelectedRow =>
        Refusal is null && _lookup.SelectedIndex is var i and >= 0 && i < _lookup.Rows.Count ? _lookup.Rows[i] : null;

    private EndpointKind? KindOf(string? kind) =>
        kind is null ? null : _kinds.FirstOrDefault(k => string.Equals(k.Kind, kind, StringComparison.Ordinal));

    /// <summary>Reads a value into the boxes: its kind's box item, its kind's rows for the id, and the box's Held
    /// override for a kind this page does not offer.</summary>
    /// <param name="value">The value to show; null empties both boxes.</param>
    private void Show(EndpointValue? value)
    {
        if (value is not { } v)
        {
            Refusal = null;
            _kindBox.Held = null;
            _kindBox.SelectedIndex = -1;
            Swap(null);
            return;
        }
        // Ordinal match, the same rule as KindOf, so a kind differing only in case counts as not
        // offered.
        int index = _kinds.FindIndex(k => string.Equals(k.Kind, v.Kind, StringComparison.Ordinal));
        if (index < 0)
        {
            // The message lists labels rather than kind names, matching what the box shows.
            Refusal = _kinds.Count == 0
                ? $"'{v.Kind}' cannot be shown — this field offers no kinds yet."
                : $"'{v.Kind}' is not a kind this field offers ({string.Join(", ", _kinds.Select(k => k.Label))}).";
            _kindBox.SelectedIndex = -1;
            // Held is set after clearing the selection, so ShownText falls back to the stored
            // kind.
            _kindBox.Held = v.Kind;
            Swap(null);
            // The id is kept on the empty lookup so the held value stays whole while refused.
            _lookup.SelectedId = v.Id;
            return;
        }
        Refusal = null;
        _kindBox.Held = null;
        _kindBox.SelectedIndex = index;
        Swap(_kinds[index]);
        _lookup.SelectedId = v.Id;
    }

    /// <summary>Rebinds the lookup to the given kind's rows and reading, empty when no kind is shown.</summary>
    /// <param name="kind">The kind to show, or null for an empty lookup.</param>
    private void Swap(EndpointKind? kind)
    {
        // The selection is cleared before the rows, so no index ever points past the emptied list.
        _lookup.SelectedIndex = -1;
        _lookup.Rows.Clear();
        if (kind is not null)
        {
            _lookup.DisplayTemplate = kind.ComposedLabel;
            _lookup.IdField = kind.IdField;
            _lookup.Rows.AddRange(kind.Rows);
        }
        // The lookup is only usable once a kind is shown; with none it stays disabled.
        _lookup.IsEnabled = kind is not null;
    }

    private void OnKindPicked(int index)
    {
        // The unsigned cast rejects both -1 (no selection) and indices past the end in one test.
        if (_applying || (uint)index >= _kinds.Count)
            return;
        var picked = _kinds[index];
        // Re-picking the current kind keeps the picked record; a refused value is always replaced,
        // even when its kind text matches.
        if (_value?.Kind == picked.Kind && Refusal is null)
            return;
        _applying = true;
        try
        {
            Refusal = null;
            _kindBox.Held = null;
            Swap(picked);
        }
        finally { _applying = false; }
        // Choosing a kind drops the previous id, so the new value is the kind with no record yet.
        _value = new EndpointValue(picked.Kind, null);
        ValueChanged?.Invoke(_value);
    }

    private void OnRecordPicked(int _)
    {
        // No record change is reported without a held kind, or while the held kind is refused.
        if (_applying || _value is not { } v || Refusal is not null)
            return;
        var id = _lookup.SelectedId;
        // An unchanged id raises no event.
        if (id == v.Id)
            return;
        _value = v with { Id = id };
        ValueChanged?.Invoke(_value);
    }

    public override void Update(float deltaSeconds)
    {
        var theme = Theme.Current;
        var error = IsError || Refusal is not null;
        _kindBox.IsError = error;
        _lookup.IsError = error;
        // A refusal takes the line's place over DerivedText and colours it with the failure
        // colour.
        var line = Refusal ?? DerivedText;
        _line.Text = line ?? "";
        _line.IsVisible = !string.IsNullOrEmpty(line);
        _line.Color = Refusal is null ? null : theme.Color.StatusFail;
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // Children draw themselves.
    }

    public override void Layout()
    {
        // The line counts as visible when its text is due, even before Update has set IsVisible,
        // so the first layout already reserves its height.
        var lineVisible = _line.IsVisible || !string.IsNullOrEmpty(Refusal ?? DerivedText);
        if (AutoSize && !IsParked)
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28f + (lineVisible ? LineSpacing + LineHeight : 0f)));
        var box = Bounds;
        // The kind box gives way first when narrow: at width 100 it gets 92, leaving 0 for the
        // lookup after the 8 gap.
        float kindWidth = Math.Min(KindWidth, Math.Max(0f, box.Width - Gap));
        // The row never exceeds the bounds, so a short field squeezes the boxes rather than
        // overflowing.
        float rowHeight = Math.Min(28f, box.Height);
        _kindBox.ArrangeExact(SKRect.Create(box.Left, box.Top, kindWidth, rowHeight));
        _lookup.ArrangeExact(SKRect.Create(box.Left + kindWidth + Gap, box.Top, Math.Max(0f, box.Width - kindWidth - Gap), rowHeight));
        _line.ArrangeExact(SKRect.Create(box.Left, box.Top + rowHeight + LineSpacing, box.Width, LineHeight));
        base.Layout();
    }

    /// <summary>The kind box while its value is one this page does not offer: with no item selected, the shown
    /// text keeps the stored kind until the user chooses one of the page's kinds.</summary>
    private sealed class HeldKindBox : ComboBox
    {
        public string? Held { get; set; }

        /// <summary>
        /// A real selection always wins over the held kind text.
        /// </summary>
        protected override string? ShownText => SelectedItem ?? Held;
    }
}
