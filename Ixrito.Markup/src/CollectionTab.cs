using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A collection tab: its header with the add control and, before anything is written, why this
/// record cannot get a row yet (§7.27), then the table. An empty collection still shows its
/// columns, so that it can be told which line would be filled in.
/// </summary>
public sealed class CollectionTab : StackPanel
{
    /// <summary>
    /// Every table row, the header included, is this tall. Editors are EditHeight, which leaves 6
    /// to spare.
    /// </summary>
    public const float RowHeight = 30;
    public const float EditHeight = 24;

    /// <summary>Why there is no row to hold it (§7.1.9): the collection cannot reference a record that
    /// is not yet written, so the add control says so and stays off.</summary>
    public const string UnsavedHint = "available once the record is saved";

    private readonly RecordFormCollection _contract;
    private readonly List<Dictionary<string, string>> _rows = [];
    private readonly string _title;
    private readonly Button? _add;
    private readonly LookupBox? _pick;
    private string? _addRefusal;
    private readonly Grid _table = new() { AutoSize = true, RowSpacing = 0, ColumnSpacing = 12, PaddingHorizontal = 10 };

    /// <summary>Why §7.28.3.A is broken right now, and <c>null</c> while it holds (§7.29.9.D) — silence is
    /// only ever "this form states no rule".</summary>
    public string? RuleRefusal => _ruleBroken && _contract.Rule is { Length: > 0 } rule ? rule : null;

    /// <summary>§7.28.3.A's instruction as it stands, so the page may measure it and lay the tab's
    /// content out around it.</summary>
    public TextBlock? RuleText => _rule;

    /// <summary>Raised when §7.28.3.A's status changes hands, so the page refreshes its save gate.</summary>
    public event Action? RuleChanged;

    private readonly TextBlock _refusal = new() { FontSize = 11.5f, IsVisible = false };
    private readonly TextBlock _empty = new() { FontSize = 12.5f };
    /// <summary>
    /// Refresh rebuilds these three lists.
    /// </summary>
    private readonly List<(RecordFormHeaderAct Contract, Button Button, Label Reason)> _headerActs = [];
    private readonly List<(int Row, RecordFormCollectionColumn Column, Label Cell)> _derived = [];
    private readonly List<(int Row, RecordFormCollectionColumn Column, UiElement Editor)> _conditional = [];

    /// <summary>Whether the record this collection hangs off has been written at least once (§7.27.3.B).</summary>
    public bool ParentSaved { get; }
    public RecordFormCollection Contract => _contract;

    /// <summary>The rows as they stand, keyed by the column keys the contract declares.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Values => _rows;

    /// <summary>The record's own values, read by a header control's declared guard (§7.29.9.recordValue).</summary>
    public Func<string, string?>? RecordValue { get; set; }

    /// <summary>The host evaluates a header control's configured guard here (§7.29.15.B).</summary>
    public Func<RecordFormHeaderAct, bool>? HeaderActEnabled { get; set; }

    /// <summary>Whether a header control named <paramref name="act"/> takes a press right now: its own
    /// declared guard holds (§7.29.9.recordValue) and the host agrees (§7.29.15.B).</summary>
    public bool HeaderActAllowed(string act) =>
        _headerActs.FirstOrDefault(h => h.Contract.Act == act).Contract is { } contract && Holds(contract);

    bool Holds(RecordFormHeaderAct act)
    {
        // A missing guard holds. Without RecordValue the guard is tested against null.
        var declared = act.Enabled is not { } guard || guard.Holds(RecordValue?.Invoke(guard.Driver));
        // With no host predicate, only the declared guard decides.
        return declared && (HeaderActEnabled?.Invoke(act) ?? true);
    }

    /// <summary>Why <paramref name="act"/> is not available right now — its declared reason (§7.29.18.A).
    /// <c>null</c> once it is available, because a guard that holds says nothing.</summary>
    public string? HeaderActNote(string act)
    {
        // An unknown act yields the default tuple, whose Reason is null, so the note comes back
        // null instead of throwing.
        var reason = _headerActs.FirstOrDefault(h => h.Contract.Act == act).Reason;
        return reason is { IsVisible: true } ? reason.Text : null;
    }

    /// <summary>Presses the header control <paramref name="act"/> as the host presses it — nothing
    /// happens when either party refuses (§7.29.9.D).</summary>
    public void PressHeaderAct(string act)
    {
        // The controls are recomputed first so the check uses current record values, not those of
        // the last refresh. The -1 row marks a header control that concerns no line.
        RefreshHeaderActs();
        if (!HeaderActAllowed(act))
            return;
        ActRequested?.Invoke(act, -1);
    }

    /// <summary>Recomputes every header control and its reason with the rows as they stand right now
    /// (§7.29.15.B) — the host calls this whenever the record they read changes.</summary>
    public void RefreshHeaderActs()
    {
        foreach (var (contract, button, reason) in _headerActs)
        {
            var holds = Holds(contract);
            button.IsEnabled = holds;
            // A control that is off but has an empty declared reason shows nothing beside it.
            reason.IsVisible = !holds && reason.Text.Length > 0;
        }
    }

    bool _ruleBroken;

    /// <summary>Whether §7.28.3.A's valid range is currently violated (§7.29.9.D). The host sets this when
    /// it checks the rule; the rule's instruction dims while it is broken.</summary>
    public bool RuleBroken
    {
        get => _ruleBroken;
        set
        {
            // Setting the same value does nothing, so RuleChanged fires only on a real change.
            if (_ruleBroken == value)
                return;
            _ruleBroken = value;
            // _rule is null when the contract states no rule, but the flag is still kept.
            if (_rule is not null)
                _rule.IsEnabled = !value;
            RuleChanged?.Invoke();
        }
    }

    /// <summary>Raised when the content is changed under the host's hand (§7.27.5.A) — an added, edited
    /// or removed line — so it can refresh whatever it derives from them (its summary line, its save gate).</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised when the host must act on a control this component only forwards (§7.28.4): the contract's
    /// own actions (e.g. add, edit) and the header controls.
    /// </summary>
    public event Action<string, int>? ActRequested;

    /// <summary>
    /// The RecordRowRule made visible (§7.29.9.D): its host instruction, so the refusal is not silent,
    /// and a read-only row that says why it stopped being editable.
    /// </summary>
    public Func<IReadOnlyDictionary<string, string>, RecordFormRowRule?>? RowRule { get; set; }

    public Func<IReadOnlyDictionary<string, string>, int, RecordFormCollectionColumn, string?>? Derive { get; set; }

    /// <summary>
    /// The rows behind the column's authoring picker, exactly as the host chose them
    /// (§7.29.9.relation): asked when the editor is built, because the record may not have been read
    /// yet when the component is constructed (§7.29.9).
    /// </summary>
    public Func<RecordFormCollectionColumn, IEnumerable<object>>? OptionRows { get; set; }

    /// <summary>Why a line cannot be added right now; shown beside the add control, which stays off
    /// while it is set.</summary>
    public string? AddRefusal
    {
        get => _addRefusal;
        set
        {
            _addRefusal = value;
            _refusal.Text = value ?? "";
            // An empty string hides the label and, like null, does not gate the add control.
            _refusal.IsVisible = value is { Length: > 0 };
            // GateAdd may also close an open picker once the add is refused.
            GateAdd();
        }
    }

    /// <summary>
    /// This is false when the contract declares no add, when it is read-only, or while the add
    /// control is gated off.
    /// </summary>
    public bool CanAdd => _add is { IsEnabled: true };

    /// <summary>
    /// A read-only contract has no row actions at all, so no action column is laid out.
    /// </summary>
    RecordFormRowAction? RemoveAction =>
        _contract.ReadOnly ? null : _contract.Actions.FirstOrDefault(a => a.Act == "remove");

    RecordFormRowAction? EditAction =>
        _contract.ReadOnly ? null : _contract.Actions.FirstOrDefault(RowAct);

    // An "edit" is a row action only where the contract authors its lines through a dialog (§7.28.2.F).
    bool RowAct(RecordFormRowAction act) =>
        act.Act == "edit" && _contract is { Authoring: "dialog", Dialog: not null };

    /// <summary>
    /// How far an action may go on the row at <paramref name="index"/> (§7.29.8.B, §7.29.9.sourceless):
    /// the action's own declared guard combined with the host's say-so.
    /// </summary>
    public Func<RecordFormRowAction, IReadOnlyDictionary<string, string>, bool>? ActEnabled { get; set; }

    public bool Allows(RecordFormRowAction act, int index)
    {
        ArgumentNullException.ThrowIfNull(act);
        // An index outside the rows is refused instead of throwing.
        if (index < 0 || index >= _rows.Count)
            return false;
        var row = _rows[index];
        // The guard reads its driver from this line's own values, and a missing key tests as null.
        var declared = act.Enabled is not { } guard || guard.Holds(row.GetValueOrDefault(guard.Driver));
        return declared && (ActEnabled?.Invoke(act, row) ?? true);
    }

    /// <summary>Every line whose column is required by its own values and left blank, one message each.</summary>
    public IReadOnlyList<string> RequiredMissing =>
    [
        .. _rows.SelectMany((row, r) => _contract.Columns
            .Where(c => c.Requirement is { } when && when.Holds(row.GetValueOrDefault(when.Driver))
                && string.IsNullOrWhiteSpace(row.GetValueOrDefault(c.Key)))
            .Select(c => $"{_title} › line {r + 1}: {c.Label} is required.")),
    ];

    public IReadOnlyList<string> HostOwned => _contract.HostOwned;

    /// <summary>Markup cannot name a host type, so the predicate is over whatever row the host yields
    /// (§7.29.9.pickerFilter).</summary>
    public Func<object, bool>? PickerFilter { get; set; }

    public CollectionTab(string title, RecordFormCollection contract, bool parentSaved, UiElement? header = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        _contract = contract;
        _title = title;
        ParentSaved = parentSaved;

        AutoSize = true;
        StretchCross = true;
        Spacing = 8;

        var footer = new Grid { AutoSize = true, ColumnSpacing = 10 };
        footer.Rows.Add(GridLength.Auto);
        footer.Columns.Add(GridLength.Auto);
        footer.Columns.Add(GridLength.Star());
        footer.Add(new Label
        {
            Text = title.ToUpperInvariant(), FontSize = 11, Bold = true, Tracking = 1.2f, AutoSize = true,
        }, row: 0, column: 0);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            AutoSize = true,
            Spacing = 8,
            HorizontalAlignment = Alignment.End,
            // Pins the actions even when the footer is offered more width than they need.
            Bounds = SKRect.Create(0, 0, 0, 28),
        };
        // The hint is fixed for the tab's life, since ParentSaved cannot change after
        // construction.
        if (!parentSaved)
            actions.Children.Add(new Label
            {
                Text = UnsavedHint, FontSize = 11, IsEnabled = false, AutoSize = true,
            });
        actions.Children.Add(_refusal);

        // What the host contributes to an authoring line (§7.28.2.A link): a ComboBox over the options,
        // offered where the "Add" control sits — the picked option becomes the new line's key value.
        if (contract is { Authoring: "link", ReadOnly: false, Picker: { } picker })
        {
            // The options' own shapes hold the keys, not "id" (§7.29.9.relation) — the box is built
            // around what they hold, and the row it produces keeps the contract's own link key.
            _pick = new LookupBox { IdField = RecordForm.IdFieldFor(picker.Options.Holds), Placeholder = picker.Label ?? contract.Actions.FirstOrDefault(a => a.Act == "add")?.Label ?? "Pick…" };
            // The picker and the add control swap visibility: OpenPicker shows this one and hides
            // add, and CancelPick does the reverse.
            _pick.IsVisible = false;
            _pick.FontSize = 11.5f;
            if (picker.Options.ComposedLabel is { Length: > 0 } composed)
                _pick.DisplayTemplate = composed;
            _pick.Bounds = SKRect.Create(0, 0, picker.Width ?? PickerWidth, 28);
            _pick.SelectionChanged += Picked;
            // Closing the list without a pick puts the add control back. If the picker is already
            // hidden, this does nothing.
            _pick.DropDownClosed += () => { if (IsPicking) CancelPick(); };
            actions.Children.Add(_pick);
        }

        foreach (var act in contract.Actions)
        {
            // Remove and dialog edit are per-line controls built in each row. A read-only contract
            // gets no add control, which leaves _add null and CanAdd false.
            if (act.Act is "remove" || RowAct(act) || (contract.ReadOnly && act.Act is "add"))
                continue;
            var button = new Button { Text = act.Label, Variant = ButtonVariant.Secondary, FontSize = 11.5f };
            button.Bounds = SKRect.Create(0, 0, button.MeasuredWidth, 28);
            var name = act.Act;
            if (name is "add")
            {
                _add = button;
                // Add is gated by this component — a scripted click goes through the same gate.
                button.Clicked += Add;
            }
            else button.Clicked += () => ActRequested?.Invoke(name, -1);
            actions.Children.Add(button);
        }

        // §7.28.7 / §7.29.15.B: the form's own header actions — the component decides when each one
        // takes the press. A control that is off stays on the screen with its reason beside it.
        foreach (var act in contract.HeaderActs)
        {
            // The reason stays hidden until RefreshHeaderActs finds the control off.
            var reason = new Label { Text = act.EnabledWhen ?? "", FontSize = 11, IsEnabled = false,
                AutoSize = true, IsVisible = false, VerticalAlignment = Alignment.Center };
            var button = new Button { Text = act.Label, Variant = ButtonVariant.Secondary, FontSize = 11.5f };
            button.Bounds = SKRect.Create(0, 0, button.MeasuredWidth, 28);
            var pressed = act;
            // A click takes the same path as the host's PressHeaderAct, so both are checked the
            // same way.
            button.Clicked += () => PressHeaderAct(pressed.Act);
            actions.Children.Add(reason);
            actions.Children.Add(button);
            _headerActs.Add((act, button, reason));
        }

        footer.Add(actions, 0, 1);
        Children.Add(footer);
        // A control set above the table (§7.33.3.F link authoring) — the host owns its content; the
        // component only places it below the footer (§7.33.1.A).
        if (header is not null)
            Children.Add(header);

        // Grid column c is contract column c. Cell and Refresh both rely on this, and the action
        // column comes after the last one.
        foreach (var c in contract.Columns)
            _table.Columns.Add(c.Track with { Min = c.Floor });
        // Refresh uses the same condition to decide whether each row gets an action cell, so the
        // two must stay in step. The minimum of 96 keeps room for edit and remove side by side.
        if (RemoveAction is not null || EditAction is not null)
            _table.Columns.Add(GridLength.Auto with { Min = 96 });

        // The frame around the table is what makes its columns read as one place rather than
        // as text that happens to be aligned.
        Children.Add(new TableFrame(_table));
        _empty.Text = ParentSaved
            ? contract.EmptyState ?? ""
            : "Nothing here yet. A line cannot exist without the record it belongs to.";
        Children.Add(_empty);

        // A collection §7.28.3.A binds to says so where it is edited (§7.29.9.D).
        if (contract.Rule is { Length: > 0 } rule)
        {
            _rule = new TextBlock { Text = rule, FontSize = 11, IsEnabled = false };
            Children.Add(_rule);
        }

        // This runs last so that _add, the header controls and the table columns exist when the
        // gate and the header refresh read them.
        Refresh();
    }

    readonly TextBlock? _rule;

    /// <summary>The dialog currently open, or <c>null</c>.</summary>
    public Dialog? OpenDialogView => _dialog;

    /// <summary>The dialog's own form — exposed so a scenario may author its values and then save
    /// through the same path the button drives.</summary>
    public RecordForm? DialogForm => _dialogForm;

    /// <summary>The row the open dialog edits; <c>-1</c> when it adds one.</summary>
    public int DialogRow => _dialogRow;

    /// <summary>Raised when the dialog's form has been built, before it is filled — the host supplies
    /// its source lookups here (§7.29.9.sourceProviders).</summary>
    public event Action<RecordForm, int>? DialogOpening;

    /// <summary>Raised when the dialog commits, after the values are rows and the dialog has closed.</summary>
    public event Action<int, IReadOnlyDictionary<string, string>>? DialogCommitted;

    /// <summary>Resolves a register token inside the dialog's title (§7.26.22); a token it does not
    /// answer is left to the template.</summary>
    public Func<string, string?>? DialogToken { get; set; }

    /// <summary>The refusal the child gate would raise on the dialog's own affirmative (§7.28.3.C), or
    /// <c>null</c> while it keeps no line to report — including when the dialog is not open.</summary>
    public string? DialogRule => _dialogRule is { IsVisible: true } rule ? rule.Text : null;

    public void EditAt(int index)
    {
        var act = EditAction;
        // A locked line, an out-of-range index or a refusing guard ends here, before the host is
        // told.
        if (act is null || index < 0 || index >= _rows.Count || Locked(_rows[index]) is not null
            || !Allows(act, index))
            return;
        ActRequested?.Invoke("edit", index);
        OpenDialog(index);
    }

    /// <param name="index">The row to edit, or <c>-1</c> to add one (§7.28.2.F).</param>
    public void OpenDialog(int index)
    {
        // A negative index adds a line; an index past the last line is ignored.
        if (_contract.Dialog is not { } child || _contract.ReadOnly)
            return;
        if (index >= _rows.Count)
            return;
        // Any earlier dialog's fields are cleared so the gate and the commit see only the form
        // built here.
        DiscardDialog();
        // The second argument is true when the dialog adds a line.
        var form = RecordForm.Build(child.Form, index < 0);
        var body = form.BodyFor(child.Form.Tabs[0].Label)!;
        // There are two layout columns when the child's first tab has more than one section. For
        // example, if Gate(2) returned 560 the dialog would be 592 wide, and any gate below 388
        // leaves it at the 420 floor.
        var columns = child.Form.Tabs[0].Sections.Count > 1 ? 2 : 1;
        var width = Math.Max(420, RecordFormGrid.Gate(columns) + 32);
        // The child's frame tracks its own body, not this component's column count.
        form.Frame.ApplyWidth(RecordFormGrid.Gate(columns));
        form.Frame.ShowBody(new Panel());
        // DialogRow and DialogForm are set before DialogOpening fires, so the host can read them
        // and supply lookups before any value is loaded.
        _dialogRow = index;
        _dialogForm = form;
        DialogOpening?.Invoke(form, index);
        if (index >= 0)
        {
            var row = _rows[index];
            // Every field the child form declares is set, to null where the line has no such key.
            form.Frame.LoadRecord(() =>
            {
                foreach (var key in form.Fields.Keys)
                    form.SetValue(key, row.GetValueOrDefault(key));
            });
        }
        form.RefreshSave();

        _dialogRule = new TextBlock { FontSize = 11.5f, IsVisible = false };
        _dialogSave = new Button { Text = "Save", Variant = ButtonVariant.Primary };
        _dialogSave.Clicked += CommitDialog;
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        cancel.Clicked += CloseDialog;

        var dialog = new Dialog
        {
            Title = Title(child.Title, index),
            Width = width,
            Content = new ChildBody(this, body, _dialogRule),
        };
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(_dialogSave);
        _dialog = dialog;
        // Save's state and the refusal line are set before the dialog first appears.
        GateDialog();
        Scene?.ShowDialog(dialog, () =>
        {
            // Only the dialog that is still current is discarded, so the close callback of a
            // replaced dialog leaves a newer dialog's state alone.
            if (_dialog == dialog)
                DiscardDialog();
        });
    }

    string Title(string template, int index)
    {
        // When there is a row to change, a title that opens with the add command's label opens with
        // the edit command's label instead (§7.29.11.B).
        var title = MainViewContract.Fill(template, key => DialogToken?.Invoke(key));
        // The match is ordinal and case-sensitive. For example, with add label "Add line", edit
        // label "Edit" and title "Add line – 3", the edit dialog reads "Edit – 3".
        if (index >= 0 && Contract.Actions.FirstOrDefault(a => a.Act == "add")?.Label is { Length: > 0 } addLabel
            && EditAction?.Label is { Length: > 0 } editLabel && title.StartsWith(addLabel, StringComparison.Ordinal))
            title = editLabel + title[addLabel.Length..];
        return title;
    }

    void GateDialog()
    {
        if (_dialogForm is not { } form || _dialogSave is null || _dialogRule is null)
            return;
        form.RefreshSave();
        var missing = form.RequiredMissing;
        _dialogSave.IsEnabled = missing.Count == 0;
        _dialogRule.IsVisible = missing.Count > 0;
        // A contract-wide SaveRule replaces the per-field message; otherwise only the first
        // missing field is named.
        _dialogRule.Text = missing.Count == 0
            ? ""
            : form.Contract.SaveRule ?? form.Contract.Fields.First(f => f.Key == missing[0]).Label + " is required.";
    }

    void CommitDialog()
    {
        if (_dialogForm is not { } form)
            return;
        // The gate is checked again at commit, so a save pressed from code is refused while a
        // required value is missing.
        GateDialog();
        if (form.RequiredMissing.Count > 0)
            return;
        // Editing starts from a copy of the existing line, so columns the dialog form does not
        // carry keep their values. Adding starts with every declared column key set to null. If
        // the edited line no longer exists, the commit is appended as a new line.
        var data = _dialogRow is >= 0 and var i && i < _rows.Count
            ? new Dictionary<string, string>(_rows[i], StringComparer.Ordinal)
            : _contract.Columns.ToDictionary(c => c.Key, _ => (string?)null, StringComparer.Ordinal);
        foreach (var key in form.Fields.Keys)
            data[key] = form.ValueOf(key);
        // The row index is taken before CloseDialog, because closing discards the dialog state and
        // resets _dialogRow to -1. DialogCommitted still reports the line that was written.
        int row;
        if (_dialogRow is >= 0 and var edit && edit < _rows.Count)
            _rows[row = edit] = data;
        else
        {
            _rows.Add(data);
            row = _rows.Count - 1;
        }
        // The dialog closes before the table is rebuilt and before Changed and DialogCommitted
        // fire, so handlers see it closed and the new rows in place.
        CloseDialog();
        Refresh();
        Changed?.Invoke();
        DialogCommitted?.Invoke(row, data);
    }

    public void CloseDialog()
    {
        if (_dialog is { Scene: { } scene } dialog)
            scene.CloseDialog(dialog);
        DiscardDialog();
    }

    void DiscardDialog()
    {
        _dialog = null;
        _dialogForm = null;
        _dialogRule = null;
        _dialogSave = null;
        _dialogRow = -1;
    }

    public LookupBox? Picker => _pick;
    public bool IsPicking => _pick is { IsVisible: true };

    /// <summary>
    /// The rows the contract's <see cref="RecordFormPicker.Options"/> names — asked at picking time,
    /// because the open record's answers may not have been read when the component is constructed (§7.29.9).
    /// </summary>
    public Func<RecordFormPicker, IEnumerable<object>>? PickerRows { get; set; }

    // The key the picked option becomes on the new line (§7.28.1): the contract names the picker's
    // record link (§7.28.4), and a form with no contract YAML — `new CollectionTab(title, contract, …)`
    // over a record's collections — keeps the line's own link key, which a child form already
    // requires, rather than pointing every pick at "id" (§7.33.3.E).
    string? _linkKey;
    public string LinkKey
    {
        // Precedence is a key set by the host, then the picker's declared key, then the id field
        // its options hold.
        get => _linkKey ?? _contract.Picker?.Key ?? RecordForm.IdFieldFor(_contract.Picker?.Options.Holds);
        set => _linkKey = value;
    }

    public void OpenPicker()
    {
        if (_pick is null || _contract.Picker is not { } picker || !CanAdd)
            return;
        // A related record appears once (§7.29.9.relation); the picker's filter is told which keys
        // the lines already carry.
        var heldKeys = _rows.Select(r => r.GetValueOrDefault(LinkKey)).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Clearing the rows and resetting the selection may raise SelectionChanged. The flag makes
        // Picked ignore those events, so filling never adds a line.
        _filling = true;
        try
        {
            _pick.Rows.Clear();
            foreach (var row in PickerRows?.Invoke(picker) ?? [])
                if ((picker.Filter?.Passes(row, _pick.IdOf(row), heldKeys) ?? true)
                    && (PickerFilter?.Invoke(row) ?? true))
                    _pick.Rows.Add(row);
            _pick.SelectedIndex = -1; // always offer the choice afresh
        }
        finally { _filling = false; }
        // The picker is shown only after filling, so a selection event raised by the fill cannot
        // reach Picked.
        _pick.IsVisible = true;
        if (_add is not null)
            _add.IsVisible = false;
        _pick.OpenDropDown();
    }

    public void CancelPick()
    {
        if (_pick is null)
            return;
        _pick.IsVisible = false;
        if (_add is not null)
            _add.IsVisible = true;
    }

    bool _filling;

    void Picked(int index)
    {
        // Selections are ignored during a fill, while the picker is hidden, and for out-of-range
        // indexes.
        if (_filling || _pick is null || !IsPicking || index < 0 || index >= _pick.Rows.Count)
            return;
        var source = _pick.Rows[index];
        // Each declared column is copied from the picked row by key. The link key is then
        // overwritten with the row's id, even if no column declares it.
        var row = _contract.Columns.ToDictionary(c => c.Key, c => LookupBox.FieldOf(source, c.Key), StringComparer.Ordinal);
        // The contract's key for the link (§7.28.1), never "id" by assumption — whatever the host
        // chose as the column is what carries the related record's identity (§7.28.4).
        row[LinkKey] = _pick.IdOf(source);
        // The picker closes before the line is added, so the add control is back when Changed
        // fires.
        CancelPick();
        _rows.Add(row);
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>
    /// Shows exactly the rows given, replacing whatever was there — the host calls this when the
    /// record has been read (§7.28.1: rows the form does not carry never appear here). Each row
    /// is keyed by the column keys the contract declares.
    /// </summary>
    public void Show(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var given = rows.ToList(); // read before the clear: the rows may be a sequence over Values
        _rows.Clear();
        foreach (var row in given)
            _rows.Add(new Dictionary<string, string>(row, StringComparer.Ordinal));
        Refresh();
    }

    /// <summary>
    /// Appends an empty line, blank even where the §4.25.3 register default has a value in it — a
    /// new key is the host's to give. Only ever reaches the component's own editors when the
    /// contract authors inline (§7.28.2.A): otherwise "add" is a route and the host commands it.
    /// </summary>
    void Add()
    {
        if (!CanAdd)
            return; // gated control — a scripted click must not add a row either (§7.29.9.D)
        if (!_contract.Inline)
        {
            // A non-inline contract forwards "add" to the host, then opens the dialog or the
            // picker if it has one. With neither, only the host acts.
            ActRequested?.Invoke("add", -1);
            if (_contract is { Authoring: "dialog", Dialog: not null })
            {
                OpenDialog(-1);
                return;
            }
            if (_pick is not null)
                OpenPicker();
            return;
        }
        // Every declared column starts as null until the editors fill it.
        _rows.Add(_contract.Columns.ToDictionary(c => c.Key, _ => (string?)null, StringComparer.Ordinal));
        Refresh();
        Changed?.Invoke();
    }

    public void RemoveAt(int index)
    {
        // A locked line cannot be removed. When no remove action is declared, only the lock and
        // the bounds apply.
        if (index < 0 || index >= _rows.Count || Locked(_rows[index]) is not null)
            return;
        if (RemoveAction is { } remove && !Allows(remove, index))
            return; // declared or host-refused (§7.29.9.D)
        _rows.RemoveAt(index);
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>The editor or label in a cell, by row and column key (§7.28.2.A), for the host's own checks.</summary>
    public UiElement? Cell(int row, string key)
    {
        var column = _contract.Columns.ToList().FindIndex(c => c.Key == key);
        return column < 0
            ? null
            : _table.Children.FirstOrDefault(e => e.GridRow == row + 1 && e.GridColumn == column);
    }

    // The RecordRowRule whose `when` matched this row (§7.29.9.D) — read-only, and the host's words for why.
    RecordFormRowRule? Locked(IReadOnlyDictionary<string, string> row)
    {
        var rule = RowRule?.Invoke(row);
        // Only a read-only rule locks a line; other rules returned here do not.
        return rule is { ReadOnly: true } ? rule : null;
    }

    // Add is on only once the parent is saved and nothing refuses it; a picker left open on a
    // refused add closes.
    void GateAdd()
    {
        if (_add is not null)
            _add.IsEnabled = ParentSaved && string.IsNullOrEmpty(_addRefusal);
        if (!CanAdd && IsPicking)
            CancelPick();
    }

    void Refresh()
    {
        GateAdd();
        // These lists hold row indexes from the previous build, so they are cleared together with
        // the children they point at.
        _derived.Clear();
        _conditional.Clear();
        _table.Children.Clear();
        _table.Rows.Clear();

        // Row 0 is the header, and line r sits in grid row r + 1, which is why Cell adds one.
        _table.Rows.Add(GridLength.Pixels(RowHeight));
        for (var c = 0; c < _contract.Columns.Count; c++)
        {
            var column = _contract.Columns[c];
            _table.Add(Text(column.Label, right: column.Right, bold: true), row: 0, column: c);
        }

        for (var r = 0; r < _rows.Count; r++)
        {
            _table.Rows.Add(GridLength.Pixels(RowHeight));
            var row = _rows[r];
            // A per-iteration copy for the editor and action closures.
            var index = r;
            var lock_ = RowRule?.Invoke(row);
            for (var c = 0; c < _contract.Columns.Count; c++)
            {
                var column = _contract.Columns[c];
                // §7.29.9.D: a row the host locked shows exactly as an uneditable cell shows — the
                // editors only exist when the contract authors inline (§7.28.2.A), and a locked row
                // narrows that further.
                var readOnly = lock_ is { ReadOnly: true } || column.Edit is null || !_contract.Inline;
                // A read-only check column shows a disabled check instead of its "true"/"false"
                // text. Right-aligned cells are drawn monospaced.
                UiElement editor = readOnly && column.Edit?.Control == "CheckBox"
                    ? Check(row, column, editable: false)
                    : readOnly ? Text(CellText(row, index, column), right: column.Right, mono: column.Mono || column.Right)
                        : Editor(row, index, column);
                // Only cells rendered as labels are tracked, so Edited can update them without a
                // rebuild.
                if (column.Derive is not null && editor is Label derived)
                    _derived.Add((index, column, derived));
                // §7.28.2.I conditional revelation: the cell stays, its value untouched, while the task
                // does not call for it — the host reads the preserved value when building its insert.
                if (column.Visibility is { } when)
                {
                    // A hidden cell stays in the grid, so the layout and the stored value remain.
                    editor.IsVisible = when.Holds(row.GetValueOrDefault(when.Driver));
                    _conditional.Add((index, column, editor));
                }
                _table.Add(editor, row: r + 1, column: c);
            }
            if (RemoveAction is not null || EditAction is not null)
            {
                // The host's instruction shows in the row it concerns (§7.29.9.D) — nothing here
                // enumerates what it says.
                UiElement removal = lock_ is { } why
                    ? Text(Fill(why.Reads, row), right: true)
                    : ActCell(index);
                _table.Add(removal, row: r + 1, column: _contract.Columns.Count);
            }
        }

        // The empty text shows only when there are no lines, and the header row still shows the
        // columns.
        _empty.IsVisible = _rows.Count == 0;
        RefreshHeaderActs();
    }

    /// <summary>The host's answer first (§7.29.9.D); otherwise the component's own derivations — a
    /// position is the line's number — and an empty cell reads as the column's empty word, or a dash.</summary>
    string CellText(IReadOnlyDictionary<string, string> row, int index, RecordFormCollectionColumn column)
    {
        // Any non-null host answer wins, an empty string included.
        var derived = Derive?.Invoke(row, index, column);
        if (derived is not null)
            return derived;
        if (column.Derive == "position")
            return (index + 1).ToString();
        // A missing key and an empty string both read as WhenEmpty, or as a dash.
        return row.TryGetValue(column.Key, out var value) && value is { Length: > 0 } text
            ? text
            : column.WhenEmpty ?? "—";
    }

    /// <summary>Re-reads every derived cell of a row that has just been edited (§7.28.2.E recompute on
    /// edit) and what it reveals.</summary>
    void Edited(int index)
    {
        // Only this row's derived labels and revealed cells are touched. A full Refresh would
        // replace every editor, including the one being typed into.
        foreach (var (row, column, cell) in _derived)
            if (row == index)
                cell.Text = CellText(_rows[index], index, column);
        // A column's revelation follows the value that drives it (§7.28.2.I).
        foreach (var (row, column, editor) in _conditional)
            if (row == index && column.Visibility is { } when)
                editor.IsVisible = when.Holds(_rows[index].GetValueOrDefault(when.Driver));
        RefreshHeaderActs();
        Changed?.Invoke();
    }

    /// <summary>The component's own editor for a cell (§7.28.2.A), writing straight into the row.</summary>
    UiElement Editor(Dictionary<string, string?> row, int index, RecordFormCollectionColumn column)
    {
        var value = row.GetValueOrDefault(column.Key);
        UiElement editor;
        if (column.Edit!.Control is "ComboBox" && column.Edit.Options?.Literal is { } literal)
        {
            // §7.28.2.H literal options: an untagged `options` list is display text (e.g. a tax
            // status's rate, §7.34.4) — the row keeps the literal itself, not a foreign machine key.
            var combo = new ComboBox();
            combo.Items.AddRange(literal);
            // A value that is not in the list leaves nothing selected.
            combo.SelectedIndex = value is null ? -1 : combo.Items.IndexOf(value);
            combo.SelectionChanged += _ =>
            {
                row[column.Key] = (string)combo.SelectedItem!;
                Edited(index);
            };
            editor = combo;
        }
        else if (column.Edit.Control is "ComboBox")
        {
            // §7.28.2.A authoring picker: a foreign record chosen from its catalogue (§7.34.3).
            // The box's id key follows the sources that name its options (§7.29.9.relation).
            var lookup = new LookupBox { IdField = RecordForm.IdFieldFor(column.Edit.Options?.Holds) };
            if (column.Edit.Options?.ComposedLabel is { Length: > 0 } composed)
                lookup.DisplayTemplate = composed;
            if (OptionRows?.Invoke(column) is { } rows)
                lookup.Rows.AddRange(rows);
            // The id is set after the rows are added so it can be matched against them.
            lookup.SelectedId = value;
            lookup.SelectionChanged += _ =>
            {
                row[column.Key] = lookup.SelectedId;
                Edited(index);
            };
            editor = lookup;
        }
        else if (column.Edit.Control is "CheckBox")
        {
            // §7.28.2.C reversal marking (§8.8.5.A): a check whose state is the row's "true" or "false".
            var check = Check(row, column, editable: true);
            check.CheckedChanged += on =>
            {
                row[column.Key] = on ? "true" : "false";
                Edited(index);
            };
            // This returns early to keep the check's own bounds of 18 wide.
            return check;
        }
        else
        {
            var text = new TextBox { Text = value ?? "" };
            text.TextChanged += changed =>
            {
                row[column.Key] = changed;
                Edited(index);
            };
            editor = text;
        }
        editor.VerticalAlignment = Alignment.Center;
        editor.Bounds = SKRect.Create(0, 0, 0, EditHeight);
        return editor;
    }

    /// <summary>
    /// Only text that bool.TryParse reads as true, in any letter case, checks the box. Anything
    /// else, a missing key included, leaves it clear.
    /// </summary>
    static CheckBox Check(IReadOnlyDictionary<string, string> row, RecordFormCollectionColumn column, bool editable) =>
        new()
        {
            IsChecked = bool.TryParse(row.GetValueOrDefault(column.Key), out var on) && on,
            IsEnabled = editable,
            VerticalAlignment = Alignment.Center,
            HorizontalAlignment = Alignment.Start,
            Bounds = SKRect.Create(0, 0, 18, EditHeight),
        };

    /// <summary>The row's remove action.</summary>
    UiElement RemoveCell(string label, int index)
    {
        var remove = new HyperlinkButton { Text = label, HorizontalAlignment = Alignment.End, VerticalAlignment = Alignment.Center };
        // The index is captured at build time. The table is rebuilt after every change to the
        // lines, so the index stays current.
        remove.Clicked += () => RemoveAt(index);
        return remove;
    }

    UiElement ActCell(int index)
    {
        var removeAct = RemoveAction;
        var editAct = EditAction;
        if (editAct is null)
        {
            // ActCell is only called when a remove or edit action exists, so with no edit action
            // there is a remove.
            var removal = RemoveCell(removeAct!.Label, index);
            // A refused action stays visible but turned off.
            removal.IsEnabled = Allows(removeAct, index);
            return removal;
        }

        var cell = new Grid { AutoSize = true, ColumnSpacing = 8, HorizontalAlignment = Alignment.End, VerticalAlignment = Alignment.Center };
        cell.Rows.Add(GridLength.Auto);
        var edit = new Button { Text = editAct.Label, Variant = ButtonVariant.Subtle, FontSize = 11.5f, IsEnabled = Allows(editAct, index) };
        edit.Bounds = SKRect.Create(0, 0, edit.MeasuredWidth, EditHeight);
        edit.Clicked += () => EditAt(index);
        cell.Columns.Add(GridLength.Auto);
        cell.Add(edit, row: 0, column: 0);
        if (removeAct is not null)
        {
            var removal = RemoveCell(removeAct.Label, index);
            removal.IsEnabled = Allows(removeAct, index);
            cell.Columns.Add(GridLength.Auto);
            cell.Add(removal, row: 0, column: 1);
        }
        return cell;
    }

    Dialog? _dialog;
    RecordForm? _dialogForm;
    TextBlock? _dialogRule;
    Button? _dialogSave;
    int _dialogRow = -1;

    /// <summary>
    /// §7.28.2.F: the child's sections and its §7.29.9.D refusal beneath them — the whole is
    /// measured so the dialog is only ever as tall as it needs to be, and the sections scroll only
    /// when the screen cannot hold what they need.
    /// </summary>
    sealed class ChildBody : Grid, IDialogContent
    {
        readonly CollectionTab _owner;
        readonly UiElement _sections;
        readonly ScrollView _scroll;

        const float Chrome = 138, Margin = 32;

        public ChildBody(CollectionTab owner, UiElement sections, TextBlock rule)
        {
            _owner = owner;
            _sections = sections;
            _scroll = new ScrollView { Content = sections };
            RowSpacing = 4;
            Columns.Add(GridLength.Star());
            Rows.Add(GridLength.Star());
            Rows.Add(GridLength.Pixels(18));
            Add(_scroll, row: 0, column: 0);
            rule.VerticalAlignment = Alignment.Center;
            Add(rule, row: 1, column: 0);
        }

        public float PreferredHeight
        {
            get
            {
                var content = Math.Max(_sections.Bounds.Height, _sections.SizeRequest.Height);
                // A body that reports no height yet is taken as 320 high.
                if (content <= 0)
                    content = 320;
                var available = Scene?.Root is { Bounds.Height: > 0 } root ? root.Bounds.Height : 900;
                // For example, content 600 high under a 700-high root is capped at 700 − 138 − 32
                // = 530, giving 552 with the 22 added. The result is never below 142, and with no
                // measurable root 900 is assumed.
                return Math.Clamp(content, 120, Math.Max(120, available - Chrome - Margin)) + 22;
            }
        }

        public override void Layout()
        {
            // The dialog's gate is recomputed on every layout pass, so Save and the refusal line
            // follow edits in the child form without a change event.
            _owner.GateDialog();
            base.Layout();
        }
    }

    internal sealed class TableFrame : Card
    {
        readonly Grid _table;

        public TableFrame(Grid table)
        {
            _table = table;
            Elevated = false;
            ShowBorder = true;
            Padding = 1;
            CornerRadius = 6;
            Children.Add(table);
        }

        // The frame is as tall as the table asks to be, plus its one-pixel border on each side.
        public override void Layout()
        {
            base.Layout();
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _table.SizeRequest.Height + 2));
        }
    }

    /// <summary>The link picker's width when the contract states none.</summary>
    public const float PickerWidth = 240;

    /// <summary>
    /// Header labels are bold and never monospaced.
    /// </summary>
    static UiElement Text(string text, bool right = false, bool mono = false, bool bold = false) => new Label
    {
        Text = text,
        FontSize = 11.5f,
        Bold = bold,
        Mono = mono && !bold,
        AutoSize = true,
        VerticalAlignment = Alignment.Center,
        HorizontalAlignment = right ? Alignment.End : Alignment.Start,
    };

    /// <summary>
    /// A key the line lacks fills as null.
    /// </summary>
    static string Fill(string template, IReadOnlyDictionary<string, string> row) =>
        MainViewContract.Fill(template, key => row.GetValueOrDefault(key));
}
