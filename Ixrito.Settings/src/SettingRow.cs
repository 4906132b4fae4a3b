/*
 * Builds one settings-panel row from a definition: a label, a control picked by the setting's
 * kind, a muted source tag and a reset button. Edits in the control write to the store's user
 * layer and then call onEdited. RefreshState reads the store back into the control and updates the
 * tag and the reset button. Layout puts the label on top and the control, tag and reset button on
 * one line along the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Settings;

/// <summary>One row of the settings panel: label + a control rendered from <see cref="SettingKind"/>.</summary>
internal sealed class SettingRow : Panel
{
    private readonly SettingDefinition _def;
    private readonly SettingsStore _store;
    private readonly TextBlock _label;
    private readonly UiElement _control;
    /// <summary>
    /// Names the layer that supplies the value; it stays empty while the value comes from the
    /// default.
    /// </summary>
    private readonly TextBlock _source = new() { FontSize = 10.5f, IsHitTestVisible = false, Color = Theme.Current.Color.TextMuted };
    private readonly Button _reset = new() { Text = "Reset", FontSize = 10.5f, Variant = ButtonVariant.Ghost };
    // Set while RefreshState reloads the control, whose setters raise their change events.
    private bool _refreshing;

    public string Id => _def.Id;
    public UiElement ControlForTest => _control;
    public Button ResetForTest => _reset;

    public SettingRow(SettingDefinition def, SettingsStore store, Action onEdited,
        Action<string> invoke, Func<SettingDefinition, UiElement>? supplied)
    {
        _def = def; _store = store;
        Background = SKColors.Transparent;
        // Only the height of 72 is fixed here; width and position come from whoever arranges the
        // row.
        Bounds = SKRect.Create(0, 0, 0, 72);

        _label = new TextBlock { Text = def.Id + "  —  " + def.Description, FontSize = 12, LineSpacing = 1.25f, IsHitTestVisible = false };
        _control = BuildControl(onEdited, invoke, supplied);

        // Kinds without a value, and read-only settings, never get a reset button.
        _reset.IsVisible = SettingsSchema.HasValue(def.Kind) && !def.ReadOnly;
        // Writes null into the user layer, then calls onEdited so the owner can refresh.
        _reset.Clicked += () => { store.Set(def.Id, null, SettingsStore.Layer.User); onEdited(); };

        Children.Add(_label);
        Children.Add(_source);
        Children.Add(_reset);
        Children.Add(_control);
        RefreshState();
    }

    private UiElement BuildControl(Action onEdited, Action<string> invoke, Func<SettingDefinition, UiElement>? supplied)
    {
        switch (_def.Kind)
        {
            // Action, Color and FontSpec are handled before the ReadOnly check, so they get the
            // same control whether read-only or not.
            case SettingKind.Action:
                var a = new Button { Text = _def.Label, FontSize = 11.5f, Variant = ButtonVariant.Ghost };
                a.Clicked += () => invoke(_def.Id);
                return a;
            case SettingKind.Color:
            case SettingKind.FontSpec:
                // The supplied factory may be absent or return null; the placeholder then names
                // the kind in lower case, e.g. "(color — no editor supplied)".
                UiElement? custom = supplied is null ? null : supplied(_def);
                custom ??= new TextBlock { Text = $"({_def.Kind.ToString().ToLowerInvariant()} — no editor supplied)",
                    FontSize = 11.5f, IsHitTestVisible = false, Color = Theme.Current.Color.TextDisabled };
                return custom;
        }
        if (_def.ReadOnly)
            return new TextBlock { Text = _store.GetString(_def.Id), FontSize = 12, IsHitTestVisible = false };
        switch (_def.Kind)
        {
            case SettingKind.Bool:
                var t = new ToggleSwitch { IsOn = _store.GetBool(_def.Id), FontSize = 11 };
                t.Toggled += on => { _store.Set(_def.Id, on, SettingsStore.Layer.User); onEdited(); };
                return t;
            case SettingKind.Int:
                // Every Int setting shares the fixed 0–400 range.
                var ni = new NumericUpDown { Value = _store.GetInt(_def.Id), Minimum = 0, Maximum = 400, Step = 1, Decimals = 0, FontSize = 12 };
                // Setting Value inside RefreshState raises ValueChanged, so the guard keeps a
                // reload from being written back as a user edit.
                ni.ValueChanged += v => { if (_refreshing) return; _store.Set(_def.Id, (int)v, SettingsStore.Layer.User); onEdited(); };
                return ni;
            case SettingKind.Double:
                var nd = new NumericUpDown { Value = (float)_store.GetDouble(_def.Id), Minimum = 0, Maximum = 400, Step = 0.5f, Decimals = 2, FontSize = 12 };
                nd.ValueChanged += v => { if (_refreshing) return; _store.Set(_def.Id, (double)v, SettingsStore.Layer.User); onEdited(); };
                return nd;
            case SettingKind.Enum:
                var cb = new ComboBox { FontSize = 11.5f };
                var values2 = _def.EnumValues ?? [];
                cb.Items.AddRange(values2);
                // IndexOf gives -1 for a stored string not in the list; with values ["a","b"] and
                // stored "c", -1 is clamped to 0 and "a" is shown.
                cb.SelectedIndex = Math.Max(0, values2.ToList().IndexOf(_store.GetString(_def.Id)));
                // The range check drops -1 and any index past the list.
                cb.SelectionChanged += i => { if (!_refreshing && i >= 0 && i < values2.Count) { _store.Set(_def.Id, values2[i], SettingsStore.Layer.User); onEdited(); } };
                return cb;
            default:
                var box = new TextBox { Text = _store.GetString(_def.Id), FontSize = 12 };
                box.Submitted += s => { _store.Set(_def.Id, s, SettingsStore.Layer.User); onEdited(); };
                return box;
        }
    }

    public void RefreshState()
    {
        // Rows with no value or that are read-only have no source to show and nothing to reload.
        if (!SettingsSchema.HasValue(_def.Kind) || _def.ReadOnly) { _source.Text = ""; return; }
        string src = _store.SourceOf(_def.Id);
        // Any source name other than "Default" counts as an override and enables reset.
        bool overridden = src != "Default";
        _source.Text = overridden ? "· " + src : "";
        _reset.IsEnabled = overridden;
        _refreshing = true;
        switch (_control)
        {
            case ToggleSwitch ts: ts.IsOn = _store.GetBool(_def.Id); break;
            case NumericUpDown nu: nu.Value = _def.Kind == SettingKind.Int ? _store.GetInt(_def.Id) : (float)_store.GetDouble(_def.Id); break;
            case ComboBox cb when _def.EnumValues is { } values: cb.SelectedIndex = Math.Max(0, values.ToList().IndexOf(_store.GetString(_def.Id))); break;
            case TextBox tb: tb.Text = _store.GetString(_def.Id); break;
        }
        _refreshing = false;
    }

    public override void Layout()
    {
        _label.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top + 2, Bounds.Width, 36));
        float cy = Bounds.Bottom - 30;
        // 54, 80 and 16 are the reset width, the tag width and the two 8-pixel gaps. At width 600
        // this gives 450, capped to 420. At width 300 it gives 150, and the next line raises
        // anything under 120 to 120.
        float cw = Math.Min(420, Bounds.Width - 54 - 80 - 16);
        _control.ArrangeExact(SKRect.Create(Bounds.Left, cy, Math.Max(120, cw), 24));
        // The tag and the reset button follow the control's right edge, so they move when the
        // control's width changes.
        _source.ArrangeExact(SKRect.Create(_control.Bounds.Right + 8, cy + 5, 80, 14));
        _reset.ArrangeExact(SKRect.Create(_source.Bounds.Right + 8, cy, 54, 24));
        base.Layout();
    }
}
