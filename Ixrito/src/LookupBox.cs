using System;
using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A dropdown that resolves a picked row to its ID — the "place_name is the label, place_id is the
/// value" understanding users bring to search boxes. Rows carry data as string-keyed objects (see
/// <see cref="FieldOf"/>); the display text is one composable field (DisplayField, falling back to
/// the ID, falling back to ToString for plain strings), the submitted value is the ID. It derives
/// from ComboBox and reuses its drawing/popup/keyboard/hover behavior; the display items fed to the
/// base are rebuilt from Rows whenever the two differ, so queries can swap rows at runtime.
/// </summary>
/// <remarks>
/// Rows arriving after a SelectedId was set (the common order in app code: the query answers
/// later, the settings write the ID first) are matched as they appear.
/// </remarks>
public class LookupBox : ComboBox
{
    #region Resolution

    /// <summary>
    /// An ID set before its row exists is kept here and retried on each Sync. It is cleared
    /// whenever an index is set through SelectedIndex.
    /// </summary>
    private string? _pendingId;

    /// <summary>Row field shown in the dropdown; a row missing it falls back to IdField, then ToString.</summary>
    [Description("Row field shown in the dropdown; a row missing it falls back to IdField, then ToString.")]
    public string DisplayField { get; set; } = "name";

    /// <summary>Row field submitted as the value.</summary>
    [Description("Row field submitted as the value.")]
    public string IdField { get; set; } = "_id";

    /// <summary>Compose each row's label from its fields, e.g. "{locode} · {name}". Empty uses DisplayField.</summary>
    [Description("Compose each row's label from its fields, e.g. \"{locode} · {name}\". Empty uses DisplayField.")]
    public string DisplayTemplate { get; set; } = "";

    private readonly List<object> _synced = [];
    /// <summary>
    /// This key joins the display field and template with a newline, so changing either one forces
    /// the labels to rebuild even when the rows are unchanged.
    /// </summary>
    private string _syncedDisplayField = "";

    /// <summary>The rows to pick from — filled at runtime (a runQuery target); not markup-persisted, like DataGrid.Items.</summary>
    [Description("The rows to pick from — filled at runtime (a runQuery target); not markup-persisted, like DataGrid.Items.")]
    public List<object> Rows { get; } = [];
    public const string LabelSeparator = " · "; // locode · name.

    /// <summary>Reading syncs the display items with Rows first.</summary>
    [Description("Index of the selected row; reading syncs the display items with Rows first.")]
    public override int SelectedIndex
    {
        get { Sync(); return base.SelectedIndex; }
        // Any index set here drops the pending ID. Without that, the next Sync would reselect the
        // pending row.
        set { _pendingId = null; Sync(); base.SelectedIndex = value; }
    }

    /// <summary>The selected row's IdField value; settable — selects the matching row, kept pending until a matching row arrives.</summary>
    [Description("The selected row's IdField value; settable — selects the matching row, kept pending until a matching row arrives.")]
    public string? SelectedId
    {
        get
        {
            Sync();
            // While no row matches, the pending ID is still reported. Callers reading the value
            // get what was set, not null.
            return base.SelectedIndex >= 0 && base.SelectedIndex < Rows.Count ? IdOf(Rows[base.SelectedIndex]) : _pendingId;
        }
        // The ID stays pending even after a match. A later Rows swap can then reselect it, if the
        // new rows still contain it.
        set { _pendingId = value; Sync(); TrySelect(value); }
    }

    /// <summary>Syncs the display items with Rows before the base handles the click.</summary>
    protected internal override void OnClick() { Sync(); base.OnClick(); }

    /// <summary>Syncs before drawing, so rows filled since the last pass show up and a pending selection is re-tried.</summary>
    protected override void OnDraw(SKCanvas canvas)
    {
        Sync();
        base.OnDraw(canvas);
    }

    /// <summary>Rebuild the display items from Rows when they diverge — runtime query callbacks fill Rows directly, so every accessor and the draw pass re-check here instead of waiting for a notification that could never reach the lookup.</summary>
    private void Sync()
    {
        // The check is by reference, so replacing a row object with an equal one still counts as a
        // change. Editing a row in place does not.
        if (Rows.Count == _synced.Count && _syncedDisplayField == DisplayField + "\n" + DisplayTemplate)
        {
            bool same = true;
            for (int i = 0; i < Rows.Count; i++) if (!ReferenceEquals(Rows[i], _synced[i])) { same = false; break; }
            if (same) return;
        }
        // The selected ID is read from the previous snapshot, not from Rows, because
        // base.SelectedIndex still points into the old list.
        string? keep = base.SelectedIndex >= 0 && base.SelectedIndex < _synced.Count ? IdOf(_synced[base.SelectedIndex]) : _pendingId;
        _synced.Clear(); _synced.AddRange(Rows); _syncedDisplayField = DisplayField + "\n" + DisplayTemplate;
        Items.Clear();
        foreach (object row in Rows) Items.Add(LabelOf(row));
        TrySelect(keep);
    }

    /// <summary>A row's dropdown line: the DisplayTemplate composition when set (each {field} replaced by the row's value, ComposedText's own separator rules), else DisplayField, then IdField, then the string.</summary>
    public string LabelOf(object row)
    {
        if (DisplayTemplate.Length > 0)
            return ComposedText.Compose(DisplayTemplate, part => System.Text.RegularExpressions.Regex.Replace(part, @"\{([^{}]+)\}", m => FieldOf(row, m.Groups[1].Value) ?? ""));
        return FieldOf(row, DisplayField) ?? FieldOf(row, IdField) ?? row.ToString() ?? "";
    }
    /// <summary>A row's ID: its IdField value, else the label's text before the first " · " separator.</summary>
    public string? IdOf(object row)
    {
        if (FieldOf(row, IdField) is { } id) return id;
        string label = LabelOf(row);
        // For a label such as "ABC · Port" the ID is "ABC". A label without the separator is
        // returned whole. An empty label gives null.
        return label.Length == 0 ? null : label.Split(LabelSeparator)[0];
    }

    /// <summary>The display items already are the labels, so the field text collapses onto the one display list; a still-pending selection falls back to its ID until its row arrives.</summary>
    protected override string? ShownText => SelectedItem ?? _pendingId;

    /// <summary>Selects the row that the ID resolves to, or none.</summary>
    private void TrySelect(string? id)
    {
        base.SelectedIndex = id == null ? -1 : Resolve(id);
    }

    /// <summary>ID → row index: a row whose IdField matches; else a row whose LabelOf equals the ID; else — for a pick that arrived as a full label while two rows share the code — the first row whose label starts with "ID · ".</summary>
    private int Resolve(string id)
    {
        // An ID match is tried first, so it wins over a row whose label happens to equal the ID.
        for (int i = 0; i < Rows.Count; i++) if (FieldOf(Rows[i], IdField) == id) return i;
        for (int i = 0; i < Rows.Count; i++) if (LabelOf(Rows[i]) == id) return i;
        string prefix = id + LabelSeparator;
        // When two rows share a code, this returns the first row with that prefix. For "ABC" that
        // is the first label starting with "ABC · ".
        for (int i = 0; i < Rows.Count; i++) if (LabelOf(Rows[i]).StartsWith(prefix, StringComparison.Ordinal)) return i;
        return -1;
    }

    #endregion

    #region Row access

    /// <summary>Reads one field of a row object as text: dictionary (IReadOnlyDictionary / IDictionary) first, then a public property (case-insensitive), then a string indexer. Absent or null reads as null.</summary>
    [Description("Reads one field of a row object as text (dictionary, property, or string indexer).")]
    public static string? FieldOf(object row, string field)
    {
        if (row == null || field.Length == 0) return null;
        // Missing keys and null values both read as null, so callers fall back the same way in
        // either case.
        if (row is IReadOnlyDictionary<string, object> ro) return ro.TryGetValue(field, out object? v) ? v?.ToString() : null;
        if (row is System.Collections.IDictionary d) return d.Contains(field) ? d[field]?.ToString() : null;
        var t = row.GetType();
        // Indexed properties are skipped, because they cannot be read without arguments.
        if (t.GetProperty(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase) is { } p && p.GetIndexParameters().Length == 0) return p.GetValue(row)?.ToString();
        // This looks for a string indexer last, using the indexer's reflected name "Item".
        var item = t.GetProperty("Item", [typeof(string)]);
        return item?.GetValue(row, [field])?.ToString();
    }

    #endregion
}
