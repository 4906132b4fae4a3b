using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Settings;

/// <summary>
/// The rows of the settings shown, one <see cref="SettingRow"/> per definition stacked top to
/// bottom, bound to a <see cref="SettingsStore"/>. Its height is the rows' total, for a
/// scroll view to scroll. Any store change refreshes the rows on the next frame.
/// </summary>
public sealed class SettingsRows : Panel
{
    private const float RowGap = 4f;

    private readonly SettingsStore _store;
    private readonly List<SettingRow> _rows = new();
    private volatile bool _stale;

    public SettingsRows(SettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        // Writes may come from a module's load on another thread; the rows catch up on the UI
        // thread in Update.
        store.Changed += () => _stale = true;
    }

    /// <summary>Raised after a row wrote an edit to the store.</summary>
    public Action? Edited { get; set; }

    /// <summary>Raised with the id of an Action setting whose button was pressed.</summary>
    public Action<string>? Invoked { get; set; }

    /// <summary>Builds the editor of Color and FontSpec rows; applies from the next <see cref="Show"/>.</summary>
    public Func<SettingDefinition, UiElement>? SuppliedEditor { get; set; }

    /// <summary>The ids of the rows shown, top to bottom.</summary>
    public IReadOnlyList<string> Ids => [.. _rows.Select(r => r.Id)];

    /// <summary>Replaces the rows with one per definition, in the order given.</summary>
    public void Show(IEnumerable<SettingDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        _rows.Clear();
        Children.Clear();
        foreach (var definition in definitions)
        {
            var row = new SettingRow(definition, _store, () => Edited?.Invoke(), id => Invoked?.Invoke(id), SuppliedEditor);
            _rows.Add(row);
            Children.Add(row);
        }
        _stale = false;
    }

    /// <summary>Reloads every row's control, source label and Reset button from the store.</summary>
    public void Refresh()
    {
        _stale = false;
        foreach (var row in _rows) row.RefreshState();
    }

    /// <summary>The editor control of the row for <paramref name="id"/>, or null when it is not shown.</summary>
    public UiElement? ControlFor(string id) => _rows.FirstOrDefault(r => r.Id == id)?.ControlForTest;

    /// <summary>The Reset button of the row for <paramref name="id"/>, or null when it is not shown.</summary>
    public Button? ResetFor(string id) => _rows.FirstOrDefault(r => r.Id == id)?.ResetForTest;

    public override void Update(float deltaSeconds)
    {
        if (_stale) Refresh();
        base.Update(deltaSeconds);
    }

    public override void Layout()
    {
        float height = 0f;
        foreach (var row in _rows) height += row.SizeRequest.Height + RowGap;
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(0f, height - RowGap)));
        float y = Bounds.Top;
        foreach (var row in _rows)
        {
            float h = row.SizeRequest.Height;
            row.ArrangeExact(SKRect.Create(Bounds.Left, y, Bounds.Width, h));
            y += h + RowGap;
        }
        base.Layout();
    }
}
