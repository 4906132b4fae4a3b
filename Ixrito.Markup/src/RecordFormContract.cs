/*
 * Parses a form-contract JSON object into a RecordFormContract tree. Parse checks that the root is
 * an object and hands it to a fresh Reader, which descends from the contract through status, tabs,
 * sections, fields and options, parties, and collections. Each Reader method first passes its
 * element to Unread, so members it does not take land in one shared _notDrawn list, and it adds
 * readable-but-wrong content to a shared _problems list. Both lists are handed to the returned
 * contract. A missing or blank label, no tabs, or a non-object root throws MarkupException; the
 * other faults this code detects become Problems rows and the rest still parses.
 */
using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// A record form's design contract (<c>*.form.json</c>), parsed: what a record IS — its label and
/// subline, its tabs (field sections, a child collection, or parties), the header status and its
/// transitions, and the footer's save rule. <see cref="RecordForm"/> draws it.
/// </summary>
/// <remarks>
/// The JSON, camelCase throughout (only <c>label</c> and at least one tab are required):
/// <code>
/// { "label": "Contact", "subline": "Who you deal with", "footer": "Ready to save.",
///   "saveRule": "A contact needs a name and an email.",
///   "status": { "control": "StatusBadge", "settable": true, "field": "status", "default": "Draft",
///               "derived": "", "graph": "contact", "byPerson": ["Active", "Archived"],
///               "transitions": { "Draft": [ { "to": "Active", "label": "Activate" } ] } },
///   "tabs": [
///     { "label": "General", "kind": "fields",
///       "sections": [ { "label": "Identity", "span": 2, "kicker": "", "visibleWhen": "kind == 'person'", "readOnly": false,
///                       "fields": [ { "key": "name", "label": "Name", "control": "TextBox", "width": 300,
///                                     "toSection": false, "pair": false, "required": true,
///                                     "placeholder": "", "placeholderOnCreate": "", "hint": "", "hintOnCreate": "",
///                                     "visibleWhen": "email is set", "enabledBy": "kind", "readOnlyOnEdit": false,
///                                     "options": { "literal": ["A", "B"] } } ] } ] },
///     { "label": "Lines", "kind": "collection", "collection": { "authoring": "inline", "columns": [ … ], "actions": [ … ] } },
///     { "label": "Parties", "kind": "parties", "parties": { "roles": [ … ], "organization": { … }, "contact": { … } } } ] }
/// </code>
/// Field controls: TextBox, ComboBox (literal options, or a lookup over <c>options.source</c>),
/// ReadOnly, DatePicker, CheckBox, DropDownButton, TokenList/ChipList, PostalCodePicker,
/// EndpointPicker, ScaleTable, ReadOnlyTable. Predicates (<c>visibleWhen</c>, <c>enabledWhen</c>,
/// <c>requiredWhen</c>) are <c>key == 'value'</c>, <c>key != 'value'</c> or <c>key is set</c>.
/// Every member the contract states that this binder does not read is listed in
/// <see cref="NotDrawn"/> under its path, so nothing said is lost silently.
/// </remarks>
public sealed class RecordFormContract
{
    /// <summary>
    /// The field controls the form draws, matched ordinally, so "textbox" is not "TextBox". An
    /// unlisted control still yields a field, plus a NotDrawn row.
    /// </summary>
    private static readonly HashSet<string> Controls = new(StringComparer.Ordinal)
    {
        "TextBox", "ComboBox", "ReadOnly", "DatePicker", "CheckBox", "DropDownButton", "ChipList", "TokenList",
        "PostalCodePicker", "EndpointPicker", "ScaleTable", "ReadOnlyTable",
    };

    /// <summary>
    /// A tab whose kind is outside this set is still returned; the kind is only reported under
    /// NotDrawn.
    /// </summary>
    private static readonly HashSet<string> TabKinds = new(StringComparer.Ordinal) { "fields", "collection", "parties" };

    /// <summary>
    /// Instances come only from Parse, through the Reader's object initializer.
    /// </summary>
    private RecordFormContract() { }

    /// <summary>The record's noun, shown as the header title.</summary>
    public string Label { get; private init; } = "";

    /// <summary>The header's second line.</summary>
    public string Subline { get; private init; } = "";

    /// <summary>The footer's standing text once nothing required is missing; null for none.</summary>
    public string? Footer { get; private init; }

    /// <summary>The footer's save rule while Save waits; null for none.</summary>
    public string? SaveRule { get; private init; }

    /// <summary>The header's status; null when the record names none.</summary>
    public RecordFormHeaderStatus? HeaderStatus { get; private init; }

    /// <summary>The tabs, in order.</summary>
    public IReadOnlyList<RecordFormTab> Tabs { get; private init; } = [];

    /// <summary>Every field, in contract order: each tab's sections, then a collection's header strip.</summary>
    public IReadOnlyList<RecordFormField> Fields { get; private init; } = [];

    /// <summary>What the contract states that this binder does not draw, one row each, by path.</summary>
    public IReadOnlyList<string> NotDrawn { get; private init; } = [];

    /// <summary>What in the contract could not be read, one line each; the rest still draws.</summary>
    public IReadOnlyList<string> Problems { get; private init; } = [];

    /// <summary>Whether <paramref name="person"/> — one of a status's <c>byPerson</c> entries — covers
    /// <paramref name="move"/>: it names the move's target state or its label (any case), or is <c>*</c>.</summary>
    public static bool PersonMay(string person, RecordFormTransition move)
    {
        // Example: person "activate" and a move with To "Active" and Label "Activate" match on the
        // label, ignoring case, so the result is true. Only the exact text "*" acts as a wildcard.
        ArgumentNullException.ThrowIfNull(move);
        return person == "*"
            || string.Equals(person, move.To, StringComparison.OrdinalIgnoreCase)
            || string.Equals(person, move.Label, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parses a form contract. Malformed JSON throws <see cref="JsonException"/>; a contract
    /// without a label or without tabs throws <see cref="MarkupException"/>; anything else unreadable
    /// is listed in <see cref="Problems"/>.</summary>
    public static RecordFormContract Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The document is disposed when Parse returns, so the reader copies what it keeps into
        // strings, numbers, flags and parsed predicates rather than holding JsonElements.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // An array or scalar root, for example "[]", is refused here before any reading starts.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new MarkupException("A form contract is a JSON object.");
        // An empty path means root members are reported bare, such as "label" rather than
        // ".label".
        return new Reader().Contract(doc.RootElement, "");
    }

    /// <summary>One parse: the rows it could not draw and the problems it met, by JSON path.</summary>
    private sealed class Reader
    {
        /// <summary>
        /// Both lists are shared by every method of one Reader, including a nested child-dialog
        /// contract, so rows from all depths are collected in reading order.
        /// </summary>
        private readonly List<string> _notDrawn = [];
        private readonly List<string> _problems = [];

        public RecordFormContract Contract(JsonElement root, string at)
        {
            // The label is checked before Unread runs, so a contract without one throws before any
            // row is collected.
            var label = Str(root, "label");
            if (string.IsNullOrWhiteSpace(label))
                throw new MarkupException($"{Where(at, "label")}: a form contract names its record (\"label\").");
            Unread(root, at, "$schema", "label", "subline", "footer", "saveRule", "status", "tabs");

            var tabs = new List<RecordFormTab>();
            var i = 0;
            // The index in the path follows the source array. With at "" the first tab is
            // "tabs[0]"; inside a dialog it becomes, for example,
            // "tabs[1].collection.dialog.form.tabs[0]".
            foreach (var tab in Items(root, "tabs")) tabs.Add(Tab(tab, $"{Where(at, "tabs")}[{i++}]"));
            // An unlabelled or unknown-kind tab still counts here, because Tab always returns a
            // tab.
            if (tabs.Count == 0)
                throw new MarkupException($"{Where(at, "tabs")}: a form contract has at least one tab.");

            // Fields are gathered tab by tab. Example: tab 0 has section fields a and b and a
            // collection header holding c, and tab 1 has d; the result is a, b, c, d. A child
            // dialog's fields stay in its own contract.
            var fields = new List<RecordFormField>();
            foreach (var tab in tabs)
            {
                fields.AddRange(tab.Sections.SelectMany(s => s.Fields));
                if (tab.Collection?.Header is { } header) fields.AddRange(header.Fields);
            }

            return new RecordFormContract
            {
                Label = label,
                Subline = Str(root, "subline") ?? "",
                Footer = Str(root, "footer"),
                SaveRule = Str(root, "saveRule"),
                HeaderStatus = Obj(root, "status") is { } status ? Status(status, Where(at, "status")) : null,
                Tabs = tabs,
                Fields = fields,
                NotDrawn = _notDrawn,
                Problems = _problems,
            };
        }

        /// <summary>
        /// Builds the header status with defaults: control "StatusBadge", field "status". When
        /// default, derived or graph is absent, that value is null.
        /// </summary>
        private RecordFormHeaderStatus Status(JsonElement s, string at)
        {
            Unread(s, at, "control", "settable", "field", "default", "derived", "graph", "transitions", "byPerson", "byEvents");
            var transitions = new Dictionary<string, IReadOnlyList<RecordFormTransition>>(StringComparer.Ordinal);
            // Each state maps to its list of moves. If a state's value is not an array, the state
            // gets an empty list. Items that are not objects, or that have no "to", are dropped. A
            // move's label falls back to its target. Example: "Draft": [{"to":"Active"}, 5,
            // {"label":"x"}] gives one move, To "Active" with Label "Active". A state named twice
            // keeps the later list.
            if (Obj(s, "transitions") is { } map)
                foreach (var state in map.EnumerateObject())
                    transitions[state.Name] = state.Value.ValueKind == JsonValueKind.Array
                        ? [.. state.Value.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.Object)
                            .Select(t => new RecordFormTransition(Str(t, "to") ?? "", Str(t, "label") ?? Str(t, "to") ?? ""))
                            .Where(t => t.To.Length > 0)]
                        : [];
            var field = Str(s, "field") ?? "status";
            return new RecordFormHeaderStatus(Str(s, "control") ?? "StatusBadge", Bool(s, "settable"), field,
                Str(s, "default")!, Str(s, "derived")!, Str(s, "graph")!, transitions)
            {
                ByPerson = Strings(s, "byPerson") ?? [],
                ByEvents = Str(s, "byEvents"),
            };
        }

        /// <summary>
        /// Reads one tab. A tab with no label gets a Problems row but is still returned.
        /// </summary>
        private RecordFormTab Tab(JsonElement t, string at)
        {
            Unread(t, at, "label", "kind", "sections", "emptyState", "saveWrites", "parties", "collection");
            var label = Str(t, "label") ?? "";
            if (label.Length == 0) _problems.Add($"{at}: a tab has a label — an unlabelled tab is not drawn");
            // An explicit kind wins. Otherwise a "collection" object makes it a collection tab, a
            // "parties" object makes it a parties tab, and anything else is a fields tab. Example:
            // {"label":"Lines","collection":{…}} becomes "collection".
            var kind = Str(t, "kind") ?? (Obj(t, "collection") is not null ? "collection" : Obj(t, "parties") is not null ? "parties" : "fields");
            if (!TabKinds.Contains(kind)) _notDrawn.Add($"{at}.kind: '{kind}' — the form draws fields, collection and parties tabs");
            var sections = new List<RecordFormSection>();
            var i = 0;
            // Sections, collection and parties are read whenever present, whatever the kind, so
            // their own rows and problems are reported even for a mismatched tab.
            foreach (var s in Items(t, "sections")) sections.Add(Section(s, $"{at}.sections[{i++}]"));
            var collection = Obj(t, "collection") is { } c ? Collection(c, $"{at}.collection") : null;
            var parties = Obj(t, "parties") is { } p ? Parties(p, $"{at}.parties") : null;
            // A tab whose stated kind lacks its matching block is still returned, with a null
            // Collection or Parties.
            if (kind == "collection" && collection is null) _problems.Add($"{at}: a collection tab carries its \"collection\"");
            if (kind == "parties" && parties is null) _problems.Add($"{at}: a parties tab carries its \"parties\"");
            return new RecordFormTab(label, kind, sections)
            {
                EmptyState = Str(t, "emptyState"),
                SaveWrites = Str(t, "saveWrites"),
                Parties = parties,
                Collection = collection,
            };
        }

        private RecordFormSection Section(JsonElement s, string at)
        {
            Unread(s, at, "label", "span", "kicker", "visibleWhen", "readOnly", "fields");
            // A missing span counts as 1. The value is clamped to at least 1 and at most
            // MaxColumns, so 0 or -3 becomes 1. Math.Max keeps the upper bound from falling below
            // 1, since Math.Clamp throws when min exceeds max.
            var span = Math.Clamp(Int(s, "span") ?? 1, 1, Math.Max(1, RecordFormGrid.MaxColumns));
            // The field area is computed once per section from its clamped span, and every field
            // in the section receives the same value.
            var area = RecordFormGrid.FieldAreaSpanning(span);
            var fields = new List<RecordFormField>();
            var i = 0;
            foreach (var f in Items(s, "fields")) fields.Add(Field(f, $"{at}.fields[{i++}]", area));
            var visibleWhen = Str(s, "visibleWhen");
            // Both the raw visibleWhen text and its parsed Visibility are kept. Unparsable text
            // leaves Visibility null and adds a Problems row.
            return new RecordFormSection(Str(s, "label") ?? "", span, Str(s, "kicker")!, visibleWhen!, Bool(s, "readOnly"), fields)
            {
                Visibility = Predicate(visibleWhen, $"{at}.visibleWhen")!,
            };
        }

        private RecordFormField Field(JsonElement f, string at, float area)
        {
            Unread(f, at, "key", "label", "control", "width", "toSection", "pair", "row", "placeholder",
                "placeholderOnCreate", "hint", "hintOnCreate", "visibleWhen", "filterOnly", "derive", "options",
                "required", "readOnlyOnEdit", "readOnlyOnCreate", "readOnly", "enabledWhen", "enabledBy", "default",
                "derivedFromOrganization", "draftFor", "optionsByKind", "kinds", "scaleRows", "columns", "rowControl", "format");
            // The label falls back to the key, then to "". That label is also what the NotDrawn
            // row for an unknown control quotes.
            var label = Str(f, "label") ?? Str(f, "key") ?? "";
            var control = Str(f, "control") ?? "TextBox";
            if (!Controls.Contains(control))
                _notDrawn.Add($"{at}.control: '{control}' ('{label}') — drawn as an empty frame");
            var visibleWhen = Str(f, "visibleWhen");
            var enabledWhen = Str(f, "enabledWhen");
            // The parsed result is discarded. This call only records a Problems row for bad text,
            // and EnabledWhen keeps the raw string.
            Predicate(enabledWhen, $"{at}.enabledWhen");
            var optionsByKind = new Dictionary<string, RecordFormOptions>(StringComparer.Ordinal);
            // A kind whose options are neither an object nor an array is left out of the map;
            // Options has already added a Problems row for it.
            if (Obj(f, "optionsByKind") is { } byKind)
                foreach (var kind in byKind.EnumerateObject())
                    if (Options(kind.Value, $"{at}.optionsByKind.{kind.Name}") is { } options) optionsByKind[kind.Name] = options;
            // Endpoint kinds without a "kind" value are dropped without a Problems row.
            var kinds = Items(f, "kinds")
                .Select(k => new RecordFormEndpointKind(Str(k, "kind") ?? "", Str(k, "source")!, Str(k, "composedLabel")!, Str(k, "holds")!))
                .Where(k => k.Kind.Length > 0)
                .ToList();
            return new RecordFormField(
                Str(f, "key")!, label, control, Num(f, "width"), Bool(f, "toSection"), area, Bool(f, "pair"),
                Str(f, "row")!, Str(f, "placeholder")!, Str(f, "placeholderOnCreate")!,
                Str(f, "hint")!, Str(f, "hintOnCreate")!, visibleWhen!, Bool(f, "filterOnly"), Str(f, "derive")!,
                f.TryGetProperty("options", out var o) ? Options(o, $"{at}.options")! : null!)
            {
                Required = Bool(f, "required"),
                ReadOnlyOnEdit = Bool(f, "readOnlyOnEdit"),
                ReadOnlyOnCreate = Bool(f, "readOnlyOnCreate"),
                ReadOnly = Bool(f, "readOnly"),
                EnabledWhen = enabledWhen!,
                EnabledBy = Str(f, "enabledBy")!,
                Default = Str(f, "default")!,
                DerivedFromOrganization = Bool(f, "derivedFromOrganization"),
                DraftFor = Str(f, "draftFor")!,
                OptionsByKind = optionsByKind,
                Kinds = kinds,
                Visibility = Predicate(visibleWhen, $"{at}.visibleWhen")!,
                ScaleRows = f.TryGetProperty("scaleRows", out var rows) ? Options(rows, $"{at}.scaleRows")! : null!,
                Columns = Strings(f, "columns") ?? [],
                RowControl = Str(f, "rowControl")!,
                Format = Str(f, "format")!,
            };
        }

        /// <summary>An options block, or a bare array of literal values.</summary>
        private RecordFormOptions? Options(JsonElement o, string at)
        {
            // A bare array is read as literal values only. Entries that are not strings are
            // dropped, so ["A", 2, "B"] gives A and B. Source, label, holds and resolve are null
            // and multi is false, and no Unread rows are produced.
            if (o.ValueKind == JsonValueKind.Array)
                return new RecordFormOptions([.. o.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)],
                    null!, null, null, null, false);
            // A scalar in place of options is a problem, and the caller gets null.
            if (o.ValueKind != JsonValueKind.Object) { _problems.Add($"{at}: options are an object or a list of values"); return null; }
            Unread(o, at, "literal", "source", "composedLabel", "holds", "resolve", "multi", "add");
            RecordFormAdd? add = null;
            if (Obj(o, "add") is { } a)
            {
                Unread(a, at + ".add", "label", "takesKey", "takesLabel", "creates");
                // An "add" block without members still yields a button labelled "Add…" with empty
                // takesKey and creates.
                add = new RecordFormAdd(Str(a, "label") ?? "Add…", Str(a, "takesKey") ?? "", Str(a, "takesLabel"), Str(a, "creates") ?? "");
            }
            return new RecordFormOptions(Strings(o, "literal")!, Str(o, "source")!, Str(o, "composedLabel"), Str(o, "holds"),
                Str(o, "resolve"), Bool(o, "multi"))
            {
                Add = add,
            };
        }

        private RecordFormParties Parties(JsonElement p, string at)
        {
            Unread(p, at, "roles", "organization", "contact", "cardFields", "writes", "emptyState", "readOnlyNote");
            // Roles without a key are dropped, and a role's label falls back to its key.
            var roles = Items(p, "roles")
                .Select(r => new RecordFormPartyRole(Str(r, "key") ?? "", Str(r, "label") ?? Str(r, "key") ?? "",
                    Bool(r, "required"), Str(r, "sameFieldAs"), Str(r, "whenEmpty")))
                .Where(r => r.Key.Length > 0)
                .ToList();
            // A parties block with no usable role is still returned, with an empty role list.
            if (roles.Count == 0) _problems.Add($"{at}.roles: a parties section names at least one role");
            // Card fields are all kept, including unlabelled ones, which get "".
            var cards = Items(p, "cardFields")
                .Select(c => new RecordFormCardField(Str(c, "label") ?? "", Str(c, "derive"), Bool(c, "mono")))
                .ToList();
            // Writes stays null when "writes" is absent. When present, it holds only the
            // string-valued entries; other values are skipped without a row.
            Dictionary<string, string>? writes = null;
            if (Obj(p, "writes") is { } w)
            {
                writes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var entry in w.EnumerateObject())
                    if (entry.Value.ValueKind == JsonValueKind.String) writes[entry.Name] = entry.Value.GetString()!;
            }
            // Organization and contact fall back to this empty options object when absent or
            // unreadable, so RecordFormParties always receives options for both.
            var none = new RecordFormOptions(null!, null!, null, null, null, false);
            return new RecordFormParties(roles,
                p.TryGetProperty("organization", out var org) ? Options(org, at + ".organization") ?? none : none,
                p.TryGetProperty("contact", out var contact) ? Options(contact, at + ".contact") ?? none : none,
                cards, writes)
            {
                EmptyState = Str(p, "emptyState"),
                ReadOnlyNote = Str(p, "readOnlyNote"),
            };
        }

        /// <summary>
        /// Reads a collection tab's block: its columns, row actions, header acts, rules, and the
        /// optional child dialog, picker, target and header section.
        /// </summary>
        private RecordFormCollection Collection(JsonElement c, string at)
        {
            Unread(c, at, "authoring", "columns", "actions", "rules", "emptyState", "refusalWhen", "refusalRule",
                "writesCollection", "embedded", "dialog", "picker", "readOnly", "headerActs", "header", "target",
                "rule", "ruleWhen", "hostOwned");
            var columns = new List<RecordFormCollectionColumn>();
            var i = 0;
            foreach (var col in Items(c, "columns"))
            {
                // The index advances before a keyless column is skipped, so later paths still
                // match their position in the source array.
                var where = $"{at}.columns[{i++}]";
                Unread(col, where, "key", "label", "width", "floor", "right", "mono", "derive", "edit",
                    "visibleWhen", "requiredWhen", "whenEmpty");
                var key = Str(col, "key");
                if (string.IsNullOrWhiteSpace(key)) { _problems.Add($"{where}: a column names its key"); continue; }
                // A missing width means "*". A width that fails to parse adds a Problems row and
                // falls back to one star, with the text reset to "*" so the text and the track
                // agree.
                var width = Str(col, "width") ?? "*";
                GridLength track;
                try { track = PropertyValues.ParseGridLength(width); }
                catch (MarkupException error) { _problems.Add($"{where}: {error.Message}"); track = GridLength.Star(1); width = "*"; }
                RecordFormCollectionEdit? edit = null;
                if (Obj(col, "edit") is { } e)
                {
                    Unread(e, where + ".edit", "control", "options", "default", "format");
                    // The editor's control defaults to "TextBox". Its options are null when absent
                    // or unreadable.
                    edit = new RecordFormCollectionEdit(Str(e, "control") ?? "TextBox",
                        e.TryGetProperty("options", out var eo) ? Options(eo, where + ".edit.options")! : null!,
                        Str(e, "default")!, Str(e, "format")!);
                }
                var visibleWhen = Str(col, "visibleWhen");
                var requiredWhen = Str(col, "requiredWhen");
                // The floor is the stated "floor" if given. Otherwise a pixel track uses its own
                // width, so a 120-pixel column floors at 120, and any other track floors at 80.
                // The label falls back to the key.
                columns.Add(new RecordFormCollectionColumn(key, Str(col, "label") ?? key, width, track,
                    Num(col, "floor") ?? (track.Type == GridUnitType.Pixel ? track.Value : 80f),
                    Bool(col, "right"), Bool(col, "mono"), Str(col, "derive")!, edit!)
                {
                    VisibleWhen = visibleWhen!,
                    RequiredWhen = requiredWhen!,
                    Visibility = Predicate(visibleWhen, where + ".visibleWhen")!,
                    Requirement = Predicate(requiredWhen, where + ".requiredWhen")!,
                    WhenEmpty = Str(col, "whenEmpty")!,
                });
            }

            // Select runs for every item before Where drops those without an "act", so a dropped
            // action's bad enabledWhen still adds a Problems row. All actions share the path
            // "…actions" with no index.
            var actions = Items(c, "actions")
                .Select(a => new RecordFormRowAction(Str(a, "act") ?? "", Str(a, "label") ?? Str(a, "act") ?? "",
                    Str(a, "glyph")!, Str(a, "enabledWhen")!) { Enabled = Predicate(Str(a, "enabledWhen"), at + ".actions")! })
                .Where(a => a.Act.Length > 0)
                .ToList();
            var headerActs = Items(c, "headerActs")
                .Select(a => new RecordFormHeaderAct(Str(a, "act") ?? "", Str(a, "label") ?? Str(a, "act") ?? "",
                    Str(a, "glyph")!, Str(a, "enabledWhen")!) { Enabled = Predicate(Str(a, "enabledWhen"), at + ".headerActs")! })
                .Where(a => a.Act.Length > 0)
                .ToList();
            // Rules are all kept, with an empty when or reads when those members are missing.
            var rules = Items(c, "rules")
                .Select(r => new RecordFormRowRule(Str(r, "when") ?? "", Str(r, "reads") ?? "", Bool(r, "readOnly")))
                .ToList();

            RecordFormChildDialog? dialog = null;
            if (Obj(c, "dialog") is { } d)
            {
                Unread(d, at + ".dialog", "title", "form");
                if (Obj(d, "form") is { } childForm)
                {
                    // The child contract's own rows and problems are reported under its path, with this one's.
                    var child = Contract(childForm, at + ".dialog.form");
                    // The child contract goes through Contract again. A child form without a label
                    // or tabs therefore throws out of the whole Parse. The child's NotDrawn and
                    // Problems are the same list objects as this parse's. The title falls back to
                    // the child's label.
                    dialog = new RecordFormChildDialog(Str(d, "title") ?? child.Label, child);
                }
                else _problems.Add($"{at}.dialog: a child dialog carries its \"form\"");
            }

            RecordFormPicker? picker = null;
            if (Obj(c, "picker") is { } p)
            {
                Unread(p, at + ".picker", "control", "options", "filterText", "filter", "key", "label", "width");
                var filter = Str(p, "filter");
                // An absent filter is simply null. Text that RecordFormPickerFilter cannot parse
                // adds a Problems row, and the picker keeps a null filter.
                var parsedFilter = filter is null ? null : RecordFormPickerFilter.Parse(filter);
                if (filter is not null && parsedFilter is null)
                    _problems.Add($"{at}.picker.filter: '{filter}' is neither \"not already linked\" nor \"field is (not) set\"");
                // Picker options fall back to an empty options object when absent or unreadable.
                picker = new RecordFormPicker(Str(p, "control") ?? "", p.TryGetProperty("options", out var po)
                        ? Options(po, at + ".picker.options") ?? new RecordFormOptions(null!, null!, null, null, null, false)
                        : new RecordFormOptions(null!, null!, null, null, null, false),
                    Str(p, "filterText") ?? "", parsedFilter, Str(p, "key") ?? "", Str(p, "label")!, Num(p, "width"));
            }

            RecordFormTarget? target = null;
            if (Obj(c, "target") is { } tg)
                target = new RecordFormTarget(Str(tg, "text") ?? "", Str(tg, "collection") ?? "", Bool(tg, "embedded"), Str(tg, "in") ?? "");

            // A collection that states no authoring is treated as "inline".
            var authoring = Str(c, "authoring") ?? "inline";
            return new RecordFormCollection(authoring, columns, actions, rules)
            {
                EmptyState = Str(c, "emptyState"),
                RefusalWhen = Str(c, "refusalWhen"),
                RefusalRule = Str(c, "refusalRule"),
                WritesCollection = Str(c, "writesCollection"),
                Embedded = Bool(c, "embedded"),
                Dialog = dialog,
                Picker = picker,
                ReadOnly = Bool(c, "readOnly"),
                HeaderActs = headerActs,
                Header = Obj(c, "header") is { } h ? Section(h, at + ".header") : null,
                Target = target,
                Rule = Str(c, "rule"),
                RuleWhen = Str(c, "ruleWhen"),
                HostOwned = Strings(c, "hostOwned") ?? [],
            };
        }

        /// <summary>
        /// Absent text gives null without a row. Text that RecordFormPredicate.Parse rejects adds a
        /// Problems row and also gives null, so callers cannot tell the two apart from the result
        /// alone.
        /// </summary>
        private RecordFormPredicate? Predicate(string? text, string at)
        {
            if (text is null) return null;
            var predicate = RecordFormPredicate.Parse(text);
            if (predicate is null)
                _problems.Add($"{at}: '{text}' is not a predicate — key == 'value', key != 'value' or key is set");
            return predicate;
        }

        /// <summary>Lists every member of <paramref name="e"/> this reader does not take.</summary>
        private void Unread(JsonElement e, string at, params string[] known)
        {
            // Known names match case-sensitively, so "Label" in place of "label" is listed here.
            // Each row reads "path: shown value".
            foreach (var member in e.EnumerateObject())
                if (!known.Contains(member.Name, StringComparer.Ordinal))
                    _notDrawn.Add($"{Where(at, member.Name)}: {Shown(member.Value)}");
        }

        private static string Shown(JsonElement value) => MainViewContract.Shown(value);

        /// <summary>
        /// Example: Where("", "label") gives "label", and Where("tabs[0]", "kind") gives
        /// "tabs[0].kind".
        /// </summary>
        private static string Where(string at, string member) => at.Length == 0 ? member : at + "." + member;
    }

    /// <summary>
    /// All member reads go through MainViewContract's helpers, so a form contract reads strings,
    /// flags, numbers, objects and lists the same way those helpers do.
    /// </summary>
    private static string? Str(JsonElement e, string name) => MainViewContract.Str(e, name);
    private static bool Bool(JsonElement e, string name, bool fallback = false) => MainViewContract.Bool(e, name, fallback);
    private static int? Int(JsonElement e, string name) => MainViewContract.Int(e, name);
    private static float? Num(JsonElement e, string name) => MainViewContract.Num(e, name);
    private static JsonElement? Obj(JsonElement e, string name) => MainViewContract.Obj(e, name);
    private static IEnumerable<JsonElement> Items(JsonElement e, string name) => MainViewContract.Items(e, name);
    private static IReadOnlyList<string>? Strings(JsonElement e, string name) => MainViewContract.Strings(e, name);
}
