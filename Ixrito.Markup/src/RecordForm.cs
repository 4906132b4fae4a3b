using System.Globalization;
using System.Text.RegularExpressions;

using SkiaSharp;

namespace Ixrito.Markup;

/// Loads a _record_ form from its contract: the header names the record, each tab gets a body
/// (field sections, a collection, or parties), and the footer carries the Save rule.
public sealed partial class RecordForm
{
    /// The note a required field shows while its control is empty.
    public const string RequiredText = "Required — Save waits for it.";

    /// The field a lookup names its row by when its contract names none.
    public const string SourceIdField = "_id";

    private readonly Dictionary<string, UiElement> _fields = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UiElement> _bodies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(RecordFormSection, Card)>> _frames = new(StringComparer.Ordinal);

    /// The tab whose body the frame shows.
    public string ActiveTab { get; private set; } = "";

    private readonly Dictionary<string, CollectionTab> _collections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PartiesTab> _parties = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TextBlock> _requiredNotes = new(StringComparer.Ordinal);
    private readonly List<(TextBox Draft, string Key)> _drafts = new();
    private readonly List<(RecordFormSection Section, RecordFormField Field, StackPanel Cell, UiElement Control)> _cells = new();
    private readonly List<(Grid Line, List<StackPanel> Cells)> _lines = new();
    private readonly List<string> _hostVisibility = new();

    private RecordForm(RecordFormContract contract, RecordFormFrame frame, bool isCreate)
    {
        Contract = contract;
        Frame = frame;
        IsCreate = isCreate;
        // The edit surface keeps Save closed until something changes, while the create surface may
        // save a form that is still untouched.
        frame.SaveNeedsChange = !isCreate;
    }

    /// The contract this form was drawn from.
    public RecordFormContract Contract { get; }

    /// The frame it fills.
    public RecordFormFrame Frame { get; }

    /// True for the create surface.
    public bool IsCreate { get; }

    /// What this contract declared and this form does not draw; empty once the record is complete.
    public IReadOnlyList<string> NotDrawn => Contract.NotDrawn;

    /// The registered controls this form could not use.
    public IReadOnlyList<string> Problems => [.. Contract.Problems, .. Frame.Problems];

    /// The controls a form filled, keyed by field key.
    public IReadOnlyDictionary<string, UiElement> Fields => _fields;

    /// One filled control; null when no drawn field claims the key.
    public UiElement? Field(string key) => _fields.GetValueOrDefault(key);

    /// The typed accessor a host takes a tab's collection through.
    public T? Field<T>(string key) where T : UiElement => Field(key) as T;

    /// A tab's surface; null when nothing is filled under that key.
    public UiElement? BodyFor(string tab) => _bodies.GetValueOrDefault(tab);

    /// The frames a fields tab drew, in contract order, with their section labels.
    public IReadOnlyList<(string Label, Card Frame)> SectionFrames(string tab) =>
        _frames.TryGetValue(tab, out var frames) ? frames.Select(f => (f.Item1.Label, f.Item2)).ToList() : [];

    /// Replaces a tab's filling.
    public void SetTabBody(string tab, UiElement body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (!_bodies.ContainsKey(tab))
            throw new ArgumentException($"'{tab}' is not one of this record's tabs ({string.Join(", ", _bodies.Keys)}).", nameof(tab));
        _bodies[tab] = body;
        if (ActiveTab == tab) Frame.ShowBody(body);
    }

    /// Loads a record's form from its JSON text.
    /// <param name="create">Whether this is the create surface.</param>
    /// <param name="registry">The host's registry, or null.</param>
    public static RecordForm Load(string json, bool create = false, ControlRegistry? registry = null) =>
        Build(RecordFormContract.Parse(json), create, registry);

    /// Fills a contract a host already parsed.
    public static RecordForm Build(
        RecordFormContract contract, bool create = false, ControlRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        var tabs = contract.Tabs.Where(t => !string.IsNullOrWhiteSpace(t.Label)).ToList();
        var first = tabs.Count > 0 ? tabs[0] : null;

        var frame = RecordFormFrame.Build(new Panel(), registry);
        var form = new RecordForm(contract, frame, create);

        // Every tab has a body, a filled one or an empty one.
        foreach (var tab in tabs)
        {
            // A repeated tab label keeps the first tab's body, and the later tab with that label
            // is dropped.
            if (form._bodies.ContainsKey(tab.Label)) continue;
            form._bodies[tab.Label] = tab.Kind switch
            {
                "fields" => form.Sections(tab),
                "collection" when tab.Collection is { } c => form.CollectionBody(tab.Label, c),
                "parties" when tab.Parties is { } p => form.PartiesBody(tab.Label, p),
                _ => new Panel(),
            };
        }

        if (tabs.Count > 0)
        {
            // The tab strip follows the insertion order of `_bodies`, so tabs appear in contract
            // order with repeated labels removed.
            frame.ShowTabs(form._bodies.Keys.ToArray());
            form.ActiveTab = first!.Label;
            frame.ShowBody(form._bodies[first.Label]);
        }
        // A label that has no body is ignored, and the current tab stays shown.
        frame.TabChanged += label =>
        {
            if (!form._bodies.TryGetValue(label, out var body)) return;
            form.ActiveTab = label;
            frame.ShowBody(body);
        };

        // An unlabelled contract still gives the frame a noun for its messages.
        frame.RecordNoun = contract.Label.Length > 0 ? contract.Label : "record";
        frame.ShowHeader(contract.Label, contract.Subline);
        // Only field tabs are tracked for edits here. Collection and party tabs report dirtiness
        // through their own Changed events.
        foreach (var tab in tabs.Where(t => t.Kind == "fields"))
            if (form._bodies.TryGetValue(tab.Label, out var filling))
                frame.TrackEdits(filling);

        // This order is needed. Every step below reads `_fields`, `_parties` or `_collections`,
        // which the body builders above filled. `RefreshSave` runs after the wiring so the first
        // notes reflect the loaded controls. `WireStatus` runs last.
        form.Wire();
        form.WireCollections();
        form.WireVisibility();
        form.WireSameFields();
        form.RefreshSave();
        form.WireStatus();
        return form;
    }

    /// The host acts on the transitions the record itself offers; the form moves nothing.
    public event Action<string>? TransitionRequested;

    /// The header's badge, null when the contract names no status.
    public StatusBadge? StatusBadge
        => Frame.Frame.Component("header")?.Component?.Find<StatusBadge>("statusBadge");

    /// Shows the record's current state and the moves it offers next. In create mode a missing
    /// state is the contract's default and no moves are offered.
    public void ShowStatus(string? state, Func<string, StatusTone>? toneFor = null)
    {
        var status = Contract.HeaderStatus;
        if (status is null || !status.Moves || StatusBadge is not {} badge) return;
        // On the edit surface a null state stays null and the badge shows no current option. Only
        // create falls back to the contract's default.
        state ??= IsCreate ? status.Default : null;
        badge.Current = state is null
            ? null
            : new StatusOption { Key = state, Label = state, Tone = toneFor?.Invoke(state) ?? default };
        // The transitions are cleared on every call, so the previous state's moves never linger.
        // Create never offers moves.
        badge.Transitions.Clear();
        if (!IsCreate && state is not null)
            badge.Transitions.AddRange(status.PersonMoves(state).Select(m =>
                new StatusOption { Key = m.To, Label = m.Label, Tone = toneFor?.Invoke(m.To) ?? default }));
        // The badge is shown even when no state is known.
        badge.IsVisible = true;
    }

    private void WireStatus()
    {
        var status = Contract.HeaderStatus;
        if (status is null || !status.Moves || StatusBadge is not {} badge) return;
        // Only the key crosses to the host. The badge's current value is left for the host to
        // change through `ShowStatus`.
        badge.TransitionRequested += option => TransitionRequested?.Invoke(option.Key);
        // The first display uses no tone function, so every option takes the default tone.
        ShowStatus(state: null, toneFor: null);
    }

    /// The control set a parties tab filled under `tab`, or null when the contract has none there.
    public PartiesTab? Parties(string tab) => _parties.GetValueOrDefault(tab);

    private UiElement PartiesBody(string label, RecordFormParties parties)
    {
        var control = new PartiesTab(parties) { Padding = 16 };
        control.Changed += () =>
        {
            Frame.ShowDirty(true);
            RefreshSave();
        };
        control.Shown += RefreshSave;
        _parties[label] = control;
        return control;
    }

    /// A role's sameFieldAs binding: the field it mirrors, or null.
    private UiElement? SameField(RecordFormPartyRole role)
    {
        var path = role.SameFieldAs;
        if (path is null) return null;
        // A binding path is "tab › section › field label". For example, "Parties › Buyer ›
        // Company" splits into three trimmed parts. Any other count means no binding.
        var parts = path.Split('›', StringSplitOptions.TrimEntries);
        if (parts.Length != 3) return null;
        // The lookup goes by labels, not keys. It searches every contract tab, including ones
        // skipped for a blank label, and the first matching field wins.
        var key = Contract.Tabs.Where(t => t.Label == parts[0])
            .SelectMany(t => t.Sections).Where(s => s.Label == parts[1])
            .SelectMany(s => s.Fields).FirstOrDefault(f => f.Label == parts[2])?.Key;
        // A matched field that was not drawn also yields null.
        return key is null ? null : Field(key);
    }

    /// Wires each bound role's person field and organization control to the other.
    private void WireSameFields()
    {
        // A role is bound only when its mirrored field is a lookup and the parties tab has an
        // organization control for that role.
        foreach (var parties in _parties.Values)
            foreach (var role in parties.Contract.Roles)
                if (SameField(role) is LookupBox field && parties.Organization(role.Key) is {} organization)
                {
                    // One guard is the whole of it: writing into either end re-enters both, and the
                    // reentry finds them equal and stops.
                    var copying = false;
                    void Copy(LookupBox from, LookupBox to)
                    {
                        // The equality check stops the echo. Setting `SelectedId` raises the other
                        // side's SelectionChanged, which returns here because both ids now match.
                        if (copying || from.SelectedId == to.SelectedId) return;
                        copying = true;
                        // The finally block clears the guard even if the setter throws, so later
                        // copies are not blocked.
                        try { to.SelectedId = from.SelectedId; } finally { copying = false; }
                    }
                    field.SelectionChanged += _ => Copy(field, organization);
                    organization.SelectionChanged += _ => Copy(organization, field);
                }
    }

    /// The filling under a collection tab, or null when the contract has none there.
    public CollectionTab? Collection(string tab) => _collections.GetValueOrDefault(tab);

    private UiElement CollectionBody(string label, RecordFormCollection collection)
    {
        var header = collection.Header is { } h ? this.HeaderFields(h) : null;
        // The parent counts as saved on the edit surface; on the create surface only an embedded
        // collection, whose rows are written with the record itself, takes rows before the save.
        var control = new CollectionTab(label, collection, parentSaved: !IsCreate || collection.Embedded, header);
        // A header strip's fields are ordinary record fields, so their edits mark the frame dirty
        // like any field tab.
        if (header is not null) Frame.TrackEdits(header);
        control.Changed += () => Frame.ShowDirty(true);
        _collections[label] = control;
        control.Padding = 16;
        return control;
    }

    /// A collection's header strip: its fields side by side on one line.
    private Grid HeaderFields(RecordFormSection header)
    {
        // A header strip is registered in `_lines` like a section line, so it hides itself when
        // every field on it is hidden.
        var line = new Grid { AutoSize = true, ColumnSpacing = RecordFormGrid.Gap, HorizontalAlignment = Alignment.End };
        line.Rows.Add(GridLength.Auto);
        var cells = new List<StackPanel>();
        for (var i = 0; i < header.Fields.Count; i++)
        {
            line.Columns.Add(GridLength.Pixels(header.Fields[i].ResolvedWidth));
            var cell = this.Cell(header, header.Fields[i]);
            cell.GridColumn = i;
            line.Children.Add(cell);
            cells.Add(cell);
        }
        _lines.Add((line, cells));
        return line;
    }

    private void WireCollections()
    {
        foreach (var control in _collections.Values)
        {
            // Collections read record answers through the same text form that `ValueOf` gives.
            control.RecordValue = ValueOf;
            // A header act's occurrence reads the record's own header field: watch it so the act
            // opens and closes with the state it is waiting on.
            foreach (var act in control.Contract.HeaderActs)
                if (act.Enabled is { } when && _fields.TryGetValue(when.Driver, out var driver))
                    OnChange(driver, control.RefreshHeaderActs);
            // This call sets each act's initial state before any driver has changed.
            control.RefreshHeaderActs();
            // A tab's rule is the record's to refuse too: Save waits for it.
            control.RuleChanged += RefreshSave;
        }
    }

    /// The first collection tab's own refusal, for a host's message; null when none holds.
    public string? RuleRefusal =>
        _collections.Values.Select(c => c.RuleRefusal).FirstOrDefault(r => r is not null);

    /// Fires when an Add occurrence is invoked, with the field it filled and its recipe; a host
    /// shows its create dialog and reports back.
    public event Action<string, RecordFormAdd>? AddRequested;

    /// Keys of absent required answers — the document's fields plus every party role not bound to
    /// a field. Empty when the record is complete, the Save floor's gate.
    public IReadOnlyList<string> RequiredMissing
    {
        get
        {
            var missing = new List<string>();
            // Only required fields that were drawn and keyed are counted. A required field with no
            // control never blocks Save.
            missing.AddRange(Contract.Fields.Where(f =>
                f.Required && f.Key is { } key && _fields.TryGetValue(key, out var control) && !HasValue(control))
                .Select(f => f.Key!));
            // A role bound by sameFieldAs is skipped because its mirrored field answers for it.
            // Party keys are prefixed "parties." so they cannot collide with field keys.
            missing.AddRange(_parties.Values.SelectMany(p => p.RequiredMissing
                .Where(r => SameField(p.Contract.Roles.First(x => x.Key == r)) is null).Select(r => "parties." + r)));
            return missing;
        }
    }

    /// <summary>
    /// This reverses the keys `RequiredMissing` builds. A "parties."-prefixed key maps to its
    /// role's label, and any other key maps to the field's label.
    /// </summary>
    private string LabelFor(string missing) => missing.StartsWith("parties.", StringComparison.Ordinal)
        ? _parties.Values.SelectMany(p => p.Contract.Roles).First(r => "parties." + r.Key == missing).Label
        : Contract.Fields.First(f => f.Key == missing).Label;

    /// True when nothing required is missing and no tab's rule refuses.
    public bool CanSave => RequiredMissing.Count == 0 && RuleRefusal is null;

    /// The required-field note's own text when the field's control is empty, the reason the dialog's
    /// Save is unavailable; null when the field shows no note.
    public string? RequiredNote(string key) =>
        _requiredNotes.TryGetValue(key, out var note) && note.IsVisible ? note.Text : null;

    /// Shows or hides each required field's notice as its control empties or fills, and the Save
    /// note. Idempotent, called on every change.
    public void RefreshSave()
    {
        // A note shows only while its field's control is drawn and empty.
        foreach (var (key, note) in _requiredNotes)
            note.IsVisible = _fields.TryGetValue(key, out var control) && !HasValue(control);

        // A tab rule refusal takes precedence over the required-field message and leaves Save not
        // ready.
        if (RuleRefusal is { } refusal)
        {
            Frame.ShowSaveRule(refusal, canSave: false);
            return;
        }
        // This checks whether anything is required at all, not what is missing. A contract with no
        // required answers never shows the missing-field message.
        var required = Contract.Fields.Any(f => f.Required)
            || _parties.Values.Any(p => p.Contract.Roles.Any(r => r.Required));
        if (required)
        {
            var missing = RequiredMissing;
            // With nothing missing, the footer text stands as the ready message. Otherwise the
            // contract's SaveRule is shown, or the first missing label, for example "Customer is
            // required.".
            Frame.ShowSaveRule(missing.Count == 0
                ? Contract.Footer ?? ""
                : Contract.SaveRule ?? $"{LabelFor(missing[0])} is required.", canSave: missing.Count == 0);
        }
        else if (IsCreate && Contract.SaveRule is { } rule)
            Frame.ShowSaveRule(rule, canSave: false);
        else
            Frame.ShowFooter(Contract.Footer ?? "", canSave: true);
    }

    private void Wire()
    {
        foreach (var field in Contract.Fields)
        {
            var key = field.Key;
            if (key is null || !_fields.TryGetValue(key, out var control)) continue;
            // A field read-only on this surface starts disabled. The enabling rule below never
            // re-enables it.
            if (field.ReadOnlyIn(IsCreate)) control.IsEnabled = false;

            if (field.EnabledBy is { } driver && _fields.TryGetValue(driver, out var source))
            {
                // A dependent field is enabled only while its driver holds a value, and never when
                // it is read-only on this surface.
                void Update() => control.IsEnabled = HasValue(source) && !field.ReadOnlyIn(IsCreate);
                Update();
                // A driver that raises no change event still gets the initial update, but is never
                // updated again.
                OnChange(source, Update);
            }

            // Only required fields refresh Save on change. Other fields reach it through the tab,
            // party and rule events.
            if (field.Required) OnChange(control, RefreshSave);

            // Add on a lookup: the host answers the request.
            if (control is LookupBox lookup && field.Options?.Add is { } add)
                lookup.AddRequested += () => AddRequested?.Invoke(key, add);
        }

        foreach (var (draft, key) in _drafts)
        {
            // A draft box feeds only a token list under its key. With any other control the draft
            // does nothing.
            if (!_fields.TryGetValue(key, out var control) || control is not TokenBox tokens) continue;
            draft.Submitted += text =>
            {
                // Blank submissions are dropped and leave the draft text as it was.
                if (string.IsNullOrWhiteSpace(text)) return;
                tokens.AddToken(text.Trim());
                draft.Text = "";
            };
        }
    }

    /// A postal picker's selected list, with the picker's own copy of it collapsed.
    private static TokenBox SelectedOf(PostalCodePicker picker)
    {
        // The picker stops drawing its own list, because the form shows that same list in the
        // derived field's cell.
        picker.ShowSelectedList = false;
        return picker.SelectedList;
    }

    /// <summary>
    /// The return value tells whether the control raises a change event at all. `Bind` treats false
    /// as unbindable.
    /// </summary>
    private static bool OnChange(UiElement control, Action changed)
    {
        switch (control)
        {
            case TextBox text:
                text.TextChanged += _ => changed();
                return true;
            case ComboBox combo:
                combo.SelectionChanged += _ => changed();
                return true;
            case TokenBox tokens:
                tokens.TokensChanged += changed;
                return true;
            case DatePicker date:
                date.SelectedDateChanged += _ => changed();
                return true;
            case CheckBox check:
                check.CheckedChanged += _ => changed();
                return true;
            case PostalCodePicker picker:
                picker.CodesChanged += changed;
                return true;
            case ScaleTable table:
                table.Changed += changed;
                return true;
            case EndpointPicker endpoint:
                endpoint.ValueChanged += _ => changed();
                return true;
            default:
                return false;
        }
    }

    /// Every `visibleWhen` the contract declared but the form could not bind — a driver the contract
    /// does not define, or a control that reports no change — so an unbindable visibility is caught
    /// rather than silently always-shown.
    public IReadOnlyList<string> HostVisibility => _hostVisibility;

    /// Whether a field's cell is shown.
    public bool IsShown(string key) =>
        _cells.FirstOrDefault(c => c.Field.Key == key).Cell?.IsVisible == true;

    /// Whether a section's whole card is shown, by the section's own label.
    public bool IsSectionShown(string label) =>
        _frames.Values.SelectMany(f => f).Any(f => f.Item1.Label == label && f.Item2.IsVisible);

    /// Shows or hides a section's whole card and re-flows the body so the hole closes.
    public void ShowSection(string label, bool visible)
    {
        foreach (var (section, frame) in _frames.Values.SelectMany(f => f))
            if (section.Label == label) frame.IsVisible = visible;
        // The body's row heights are recomputed so a hidden card's row closes.
        Frame.Reflow();
    }

    /// Shows or hides a field, and hides a whole line when every field on it is hidden.
    public void ShowField(string key, bool visible)
    {
        foreach (var entry in _cells.Where(c => c.Field.Key == key)) entry.Cell.IsVisible = visible;
        // Each line is recomputed, so a line with no visible cell hides with it.
        CloseLines();
    }

    /// A field that keys no value, found by its section and row label.
    public UiElement? Unkeyed(string section, string label) =>
        _cells.FirstOrDefault(c => c.Field.Key is null && c.Section.Label == section
            && c.Field.Label == label).Control;

    private void WireVisibility()
    {
        foreach (var entry in _cells)
        {
            var field = entry.Field;
            var cell = entry.Cell;
            if (field.VisibleWhen is null) continue;
            // A visibility that cannot be bound is recorded for the host instead of leaving the
            // cell shown.
            if (!Bind(field.Visibility, visible => { cell.IsVisible = visible; CloseLines(); }))
                _hostVisibility.Add($"{entry.Section.Label} › {field.Label}: {field.VisibleWhen}");
        }

        // A whole conditional card hides its own frame, not each of its rows.
        foreach (var (section, frame) in _frames.Values.SelectMany(f => f))
        {
            if (section.VisibleWhen is null) continue;
            if (!Bind(section.Visibility, visible => { frame.IsVisible = visible; Frame.Reflow(); }))
                _hostVisibility.Add($"{section.Label}: {section.VisibleWhen}");
        }
    }

    private bool Bind(RecordFormPredicate? predicate, Action<bool> apply)
    {
        // A driver that is not a drawn field cannot be bound.
        if (predicate is null || !_fields.TryGetValue(predicate.Driver, out var driver)) return false;
        // A predicate with no literal means "has any answer". Otherwise the driver's text is
        // compared.
        if (!OnChange(driver, () => apply(predicate.Value is null ? HasValue(driver) : predicate.Holds(ValueText(driver)))))
            return false;
        // The predicate is applied once now, so the initial state is right before any change event
        // arrives.
        apply(predicate.Value is null ? HasValue(driver) : predicate.Holds(ValueText(driver)));
        return true;
    }

    private void CloseLines()
    {
        // A line stays visible while any of its cells is.
        foreach (var (line, cells) in _lines)
            line.IsVisible = cells.Any(c => c.IsVisible);
    }

    /// The answer a control gives, as text; empty and unanswered are the same thing.
    public string? ValueOf(string key)
    {
        var control = Field(key);
        // An unknown key gives null. `ValueText` returns null for a missing control.
        return control switch
        {
            DatePicker date => date.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            EndpointPicker endpoint => endpoint.Value is {} v ? EndpointText(v) : null,
            TextBlock statement => statement.Text is { Length: > 0 } text ? text : null,
            _ => ValueText(control!) is { Length: > 0 } value ? value : null,
        };
    }

    /// Answers a control, in the same form `ValueOf` reads: a toggle is "true" or "false", a date
    /// is a `yyyy-MM-dd` calendar day.
    public void SetValue(string key, string? value)
    {
        switch (Field(key))
        {
            case LookupBox { } lookup:
                lookup.SelectedId = value;
                return;
            case ComboBox { } combo:
                // A value not among the items gives index -1, which means no selection.
                combo.SelectedIndex = value is null ? -1 : combo.Items.IndexOf(value);
                return;
            case TextBox { } text:
                text.Text = value ?? "";
                return;
            case CheckBox { } check:
                // Only text that parses as a boolean true checks the box. Null, "yes" or "1" leave
                // it unchecked.
                check.IsChecked = bool.TryParse(value, out var flag) && flag;
                return;
            case DatePicker { } date:
                // A value that is null or not in the `yyyy-MM-dd` form clears the date, for
                // example "2024/01/05".
                date.SelectedDate = DateOnly.TryParseExact(value, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
                return;
            case EndpointPicker { } endpoint:
                endpoint.Value = ParseEndpoint(value);
                return;
            // A read-only body: set once, no change event.
            case TextBlock { } body:
                body.Text = value ?? "";
                return;
        }
    }

    // An endpoint value crosses the boundary as `"kind:id"`.
    public static string EndpointText(EndpointValue value) => $"{value.Kind}:{value.Id}";

    public static EndpointValue? ParseEndpoint(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var split = text.IndexOf(':');
        // "site:42" gives kind "site" and id "42". "site:" and "site" give kind "site" and no id.
        // ":42" has its colon at index 0, so the whole text becomes the kind.
        return split > 0 ? new EndpointValue(text[..split], split + 1 < text.Length ? text[(split + 1)..] : null)
            : new EndpointValue(text, null);
    }

    /// A control's value as text, the shape rules compare to a literal.
    public static string? ValueText(UiElement? control) => control switch
    {
        LookupBox { } lookup => lookup.SelectedId,
        ComboBox { } combo => combo.SelectedItem,
        TextBox { } text => text.Text,
        CheckBox { } check => check.IsChecked ? "true" : "false",
        _ => null,
    };

    private Grid Sections(RecordFormTab tab)
    {
        var body = new RecordFormBody();
        // Each field tab owns exactly one frame list, keyed by its label.
        var frames = _frames[tab.Label] = new List<(RecordFormSection, Card)>();
        for (var row = 0; row < tab.Sections.Count; row++)
        {
            var section = tab.Sections[row];
            var frame = this.Section(section);
            frame.GridRow = row;
            frame.GridColumn = 0;
            // A section spans its declared number of grid columns from column 0.
            frame.GridColumnSpan = section.Span;
            body.Children.Add(frame);
            frames.Add((section, frame));
        }
        // These auto rows are placeholders. `RecordFormBody.Layout` overwrites each with the
        // height of its tallest visible card.
        body.Rows.AddRange(tab.Sections.Select(_ => GridLength.Auto));
        body.Columns.AddRange(Enumerable.Range(0, RecordFormGrid.MaxColumns)
            .Select(_ => GridLength.Pixels(RecordFormGrid.Column)));
        body.ColumnSpacing = RecordFormGrid.Gap;
        body.RowSpacing = RecordFormGrid.Gap;
        return body;
    }

    private Card Section(RecordFormSection section)
    {
        var stack = new StackPanel { AutoSize = true, Spacing = RecordFormGrid.Gap, StretchCross = false };

        // The kicker is a dimmed caption beside the label.
        var title = new Grid { AutoSize = true, ColumnSpacing = 8, HorizontalAlignment = Alignment.End };
        title.Rows.Add(GridLength.Auto);
        title.Columns.Add(GridLength.Auto);
        title.Children.Add(new Label { Text = section.Label, FontSize = 13, Bold = true, AutoSize = true });
        if (section.Kicker is { Length: > 0 } kicker)
        {
            title.Columns.Add(GridLength.Auto);
            title.Children.Add(new Label
            {
                Text = kicker,
                FontSize = 11,
                IsEnabled = false,
                AutoSize = true,
                GridColumn = 1,
            });
        }

        // A section with neither a label nor a kicker draws no title row.
        if (section.Label.Length > 0 || section.Kicker is { Length: > 0 })
            stack.Children.Add(title);
        // The first row after the title sits 8 units below it. Every other gap uses the grid gap.
        stack.SpacingBefore = (previous, _) => previous == title ? 8f : RecordFormGrid.Gap;

        var fits = new List<StackPanel>();
        foreach (var row in section.Rows)
        {
            if (row.Count == 1)
            {
                var cell = this.Cell(section, row[0]);
                // Only single-field rows marked ToSection are narrowed to the card's width by
                // `SectionCard`.
                if (row[0].ToSection) fits.Add(cell);
                stack.Children.Add(cell);
                continue;
            }
            var line = new Grid { AutoSize = true, ColumnSpacing = RecordFormGrid.Gap, HorizontalAlignment = Alignment.End };
            line.Rows.Add(GridLength.Auto);
            var cells = new List<StackPanel>();
            for (var i = 0; i < row.Count; i++)
            {
                line.Columns.Add(GridLength.Pixels(row[i].ResolvedWidth));
                var cell = this.Cell(section, row[i]);
                cell.GridColumn = i;
                line.Children.Add(cell);
                cells.Add(cell);
            }
            // Multi-field lines are registered so `CloseLines` can hide them as a whole.
            _lines.Add((line, cells));
            stack.Children.Add(line);
        }

        return new SectionCard(fits)
        {
            Elevated = false,
            ShowBorder = true,
            BorderWidth = 1,
            Padding = 13,
            Background = SKColors.Transparent,
            Children = { stack },
        };
    }

    private StackPanel Cell(RecordFormSection section, RecordFormField field)
    {
        var width = field.ResolvedWidth;
        var cell = new StackPanel { AutoSize = true, Spacing = 4, HorizontalAlignment = Alignment.End, Bounds = SKRect.Create(0, 0, width, 0) };

        // A checkbox carries its own label, so the cell does not repeat it above.
        if (field.Control != "CheckBox")
            cell.Children.Add(new Label { Text = field.Label, FontSize = 11.5f, AutoSize = true });

        // A tokenList that derives from a postal picker is that picker's selected list; every other
        // control keys by its own field.
        UiElement control;
        // A derived token list looks its picker up by the field's own key. The picker must already
        // have been drawn earlier in contract order, or a plain token box is built.
        if (field is { Control: "TokenList" or "ChipList", Derive: not null } && field.Key is { } derived &&
            _fields.GetValueOrDefault(derived) is PostalCodePicker picker)
            control = SelectedOf(picker);
        else
            control = Control(field, placeholder: IsCreate ? field.PlaceholderOnCreate ?? field.Placeholder : field.Placeholder);
        control.HorizontalAlignment = Alignment.End;
        // A scale table and a read-only table keep their full row width.
        if (control is ScaleTable or ReadOnlyTable)
        {
            // Percent units with width 100 let these tables follow the row width instead of the
            // field's pixel width.
            cell.WidthUnit = SizeUnit.Percent;
            cell.Bounds = SKRect.Create(0, 0, 100, 0);
            control.WidthUnit = SizeUnit.Percent;
            control.Bounds = SKRect.Create(0, 0, 100, 0);
        }
        else control.Bounds = SKRect.Create(0, 0, width, 28);
        cell.Children.Add(control);
        _cells.Add((section, field, cell, control));

        // The first drawn control claims a key. A repeated key keeps the earlier control in
        // `_fields`.
        if (field.Key is { } key) _fields.TryAdd(key, control);
        // The draft is paired with the role key it feeds, which is resolved against `_fields` in
        // `Wire`.
        if (field.DraftFor is { } draftRole && control is TextBox draft) _drafts.Add((draft, draftRole));

        var hint = IsCreate ? field.HintOnCreate ?? field.Hint : field.Hint;
        if (hint is { Length: > 0 })
            cell.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11.5f,
                HorizontalAlignment = Alignment.End,
                Bounds = SKRect.Create(0, 0, width, 16),
            });

        // A required field with no key gets no note, since there is nothing to look its value up
        // by.
        if (field.Required && field.Key is { } requiredKey)
        {
            var note = new TextBlock
            {
                Text = RequiredText,
                FontSize = 11.5f,
                Color = null,
                HorizontalAlignment = Alignment.End,
                Bounds = SKRect.Create(0, 0, width, 16),
            };
            _requiredNotes[requiredKey] = note;
            cell.Children.Add(note);
        }
        return cell;
    }

    private static LookupBox Lookup(RecordFormOptions? options)
    {
        var lookup = new LookupBox();
        if (options is null) return lookup;
        // A composed label rides as `DisplayTemplate`; the selection binds on `IdField`.
        if (!string.IsNullOrEmpty(options.ComposedLabel))
            lookup.DisplayTemplate = options.ComposedLabel;
        // The id field is always set, even without a declared key, so selections bind on `_id`.
        lookup.IdField = IdFieldFor(options.Holds);
        // A lookup that adds carries the Add row under its label; the host answers it.
        if (options.Add is { } add)
        {
            lookup.ShowAdd = true;
            lookup.AddText = add.Label;
        }
        return lookup;
    }

    /// The bound column a lookup names its row by: the declared key, or `_id` when none is declared
    /// or the key is not a bare column name.
    public static string IdFieldFor(string? holds) =>
        holds is not null && Regex.IsMatch(holds, @"^[A-Za-z_][A-Za-z0-9_]*$") ? holds : SourceIdField;

    private static UiElement Control(RecordFormField field, string? placeholder)
    {
        switch (field.Control)
        {
            case "TextBox":
                // With no placeholder, the field's format string serves as the hint text.
                return new TextBox { Placeholder = placeholder ?? field.Format ?? "" };
            case "ComboBox":
                if (field.Options?.Literal is { } literal)
                {
                    var combo = new ComboBox();
                    combo.Items.AddRange(literal);
                    return combo;
                }
                // A lookup without its own options takes the first per-kind option set, or none at
                // all.
                return Lookup(field.Options ?? field.OptionsByKind.Values.FirstOrDefault());
            case "ReadOnly":
                return new TextBlock { FontSize = 13 };
            case "DatePicker":
                var date = new DatePicker();
                if (placeholder is { Length: > 0 }) date.Placeholder = placeholder;
                return date;
            case "CheckBox":
                return new CheckBox { Text = field.Label, FontSize = 13 };
            case "DropDownButton":
                return new DropDownButton { Text = field.Label };
            case "ChipList":
            case "TokenList":
                return new TokenBox { Placeholder = placeholder ?? "" };
            case "PostalCodePicker":
                // With no declared source, the picker uses "POSTAL".
                return new PostalCodePicker { Source = field.Options?.Source ?? "POSTAL", IsReadOnly = field.ReadOnly };
            case "EndpointPicker":
                var endpoint = new EndpointPicker { AutoSize = true };
                endpoint.SetKinds(field.Kinds.Select(k => k.ToKind()));
                return endpoint;
            case "ScaleTable":
                return new ScaleTable(field.ScaleRows?.Literal ?? []);
            case "ReadOnlyTable":
                return new ReadOnlyTable(field.Columns);
            default:
                // An unknown control name draws an empty bordered card, so the layout keeps its
                // place.
                return new Card { Elevated = false, ShowBorder = true, Background = SKColors.Transparent };
        }
    }

    /// A form section's card, fitting its cells' width to a card narrower than them.
    private sealed class SectionCard(List<StackPanel> fits) : Card
    {
        /// The width each cell asked for the first time it was laid out; a cell is fitted from
        /// that width, never from the width it was later squeezed to.
        private readonly Dictionary<UiElement, float> _contract = new();

        public override void Layout()
        {
            // This is the width inside the card's padding. A card not yet sized skips fitting
            // altogether.
            var width = Bounds.Width - 2 * Padding;
            if (width > 0)
                foreach (var cells in fits.Where(c => c.WidthUnit != SizeUnit.Percent).ToList())
                {
                    // The width first seen is recorded and reused, so a cell widens back once the
                    // card grows.
                    var contract = _contract.TryGetValue(cells, out var at)
                        ? at : _contract[cells] = cells.Bounds.Width;
                    // For example, a cell that asked for 320 in a card with 280 usable width is
                    // fitted to 280. The same cell returns to 320 once the card reaches 400.
                    var fit = Math.Min(contract, width);
                    // A change under half a unit is skipped, which avoids resizing on every layout
                    // pass.
                    if (Math.Abs(cells.Bounds.Width - fit) < 0.5f) continue;
                    cells.Bounds = SKRect.Create(cells.Bounds.Left, cells.Bounds.Top, fit, cells.Bounds.Height);
                    // Carry the width down to the controls, labels excepted.
                    foreach (var child in cells.Children.Where(c => c is not Label))
                        child.Bounds = SKRect.Create(child.Bounds.Left, child.Bounds.Top, fit, child.Bounds.Height);
                }
            base.Layout();
        }
    }

    /// What a fields tab's body draws: its sections, and nothing else.
    private sealed class RecordFormBody : Grid
    {
        public RecordFormBody()
        {
            AutoSize = true;
            Padding = 16;
        }

        public override void Layout()
        {
            // Each row is as tall as its tallest visible section; a row with none shown closes.
            var heights = new float[Rows.Count];
            // Children with a row outside the grid are ignored rather than indexed.
            foreach (var child in Children)
                if (child.IsVisible && child.GridRow >= 0 && child.GridRow < heights.Length)
                    heights[child.GridRow] = Math.Max(heights[child.GridRow], ContentHeight(child));
            for (var row = 0; row < Rows.Count; row++)
                Rows[row] = GridLength.Pixels(heights[row]);
            base.Layout();
        }

        /// A card carries its own padding around its section; the row must be tall enough for
        /// the content inside it, not for the card's silhouette alone.
        private static float ContentHeight(UiElement child)
        {
            if (child is not Card card || card.Children is not [{ } content])
                return child.SizeRequest.Height;
            // PaddingY takes precedence over the card's padding when it is set. Both edges count,
            // so padding 13 adds 26.
            return content.SizeRequest.Height + 2 * (card.PaddingY ?? card.Padding);
        }
    }
}
