using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixrito.Markup;

/// <summary>
/// A main view's design contract (<c>*.view.json</c>), parsed: what a collection of records looks
/// like — the title and nouns, the search and kinds band, the list columns, ticks and the foot,
/// the header actions, and the blade that dresses the selected record. The rows themselves come
/// from the host (<see cref="IMainViewRecords"/>); the contract names only their shape.
/// </summary>
/// <remarks>
/// The JSON, camelCase throughout (only <c>plural</c> is required):
/// <code>
/// { "plural": "Contacts", "singular": "contact", "subhead": "", "searchHint": "Search contacts",
///   "kinds": ["All", "Customer", "Vendor"], "kindsFilter": "kind",
///   "columns": [ { "key": "name", "label": "Name", "width": "2*", "floor": 140, "keep": true,
///                  "from": 900, "right": false, "mono": false, "dot": "statusKey" } ],
///   "ticks": { "enabled": true, "delete": true, "deleteWhen": null, "deleteConfirm": "Delete {count} contacts?",
///              "setActions": ["Set owner"], "bulk": true },
///   "footAction": { "label": "Send", "glyph": "send", "variant": "Primary", "enableWhen": "at least one invoice ticked" },
///   "foot": { "left": "{count} contacts", "shown": "{shown} shown", "right": "" },
///   "derived": { "overdue": "what the host computes" },
///   "canCreate": true, "newLabel": "New contact",
///   "headerActions": [ { "label": "Import", "glyph": "upload", "variant": "Secondary" } ],
///   "readOnly": false, "readOnlyNote": null,
///   "blade": { "title": "{name}", "summary": "{email}",
///              "empty": { "title": "Contacts", "titleFrom": "{count} contacts", "body": "…" },
///              "incomplete": { "lead": "Contact", "fields": ["email"] },
///              "actions": [ { "name": "edit", "label": "Edit", "glyph": "edit", "variant": "Secondary",
///                             "enabled": true, "rule": "…", "confirm": null, "refusals": [ { "when": "…", "rule": "…" } ] } ],
///              "sections": [ { "label": "Details", "kind": "pairs", "open": true, "glyph": null,
///                              "fields": [ { "label": "Email", "key": "email", "derive": null, "literal": null, "mono": false } ],
///                              "columns": [], "emptyNote": null, "note": null, "component": null, "readOnly": false } ] },
///   "removedColumns": [], "designNotes": [] }
/// </code>
/// Section kinds: <c>pairs</c> (default), <c>rows</c>, <c>note</c>, <c>stanzas</c>, <c>component</c>.
/// Templates (<c>{count}</c>, <c>{shown}</c>, <c>{key}</c>) are filled by <see cref="Fill"/>. A top-level
/// member the view does not read is listed in <see cref="NotDrawn"/>, as are undrawn section kinds.
/// </remarks>
public sealed class MainViewContract
{
    /// <summary>The section kinds the blade draws; any other kind is listed in <see cref="NotDrawn"/>.</summary>
    public static IReadOnlySet<string> DrawnSectionKinds { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "pairs", "rows", "note", "stanzas", "component" };

    /// <summary>The top-level members the view reads; any other is listed in <see cref="NotDrawn"/>.</summary>
    static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "$schema", "plural", "singular", "subhead", "searchHint", "kinds", "kindsFilter", "columns", "ticks", "footAction",
        "foot", "derived", "canCreate", "newLabel", "headerActions", "readOnly", "readOnlyNote", "blade",
        "removedColumns", "designNotes",
    };

    static readonly Regex Placeholder = new(@"\{([^{}]+)\}", RegexOptions.CultureInvariant);

    private MainViewContract() { }

    /// <summary>The records' plural — the view's title.</summary>
    public string Plural { get; private init; } = "";

    /// <summary>One record's noun, lower-case.</summary>
    public string Singular { get; private init; } = "";

    /// <summary>The line under the title; empty takes no band.</summary>
    public string Subhead { get; private init; } = "";

    public string SearchHint { get; private init; } = "";

    /// <summary>The kinds band's segments, first selected; null when the view has none.</summary>
    public IReadOnlyList<string>? Kinds { get; private init; }

    /// <summary>The cell key a kind is read from.</summary>
    public string KindsFilter { get; private init; } = "kind";

    public IReadOnlyList<MainViewColumn> Columns { get; private init; } = [];

    public MainViewTicks Ticks { get; private init; } = new(false, false, null!);

    public MainViewFootAction? FootAction { get; private init; }

    /// <summary>The foot's left template, e.g. <c>{count} contacts</c>.</summary>
    public string FootLeft { get; private init; } = "";

    /// <summary>The shown-of line, e.g. <c>{shown} shown</c>; null when the view has none.</summary>
    public string? ShownLine { get; private init; }

    public string FootRight { get; private init; } = "";

    /// <summary>The tokens the host derives over the rows (token → what it is).</summary>
    public IReadOnlyDictionary<string, string> Derived { get; private init; } = new Dictionary<string, string>();

    public bool CanCreate { get; private init; }

    /// <summary>The create action's label; null when the view names none.</summary>
    public string? NewLabel { get; private init; }

    public IReadOnlyList<MainViewHeaderAction> HeaderActions { get; private init; } = [];

    /// <summary>A read-only view refuses the blade's last action with <see cref="ReadOnlyNote"/>.</summary>
    public bool ReadOnly { get; private init; }

    public string? ReadOnlyNote { get; private init; }

    public MainViewBlade Blade { get; private init; } =
        new("", "", "", "", [], []) { EmptyTitleFrom = null, Incomplete = null };

    /// <summary>What the contract declares that the view does not draw, one row each.</summary>
    public IReadOnlyList<string> NotDrawn { get; private init; } = [];

    /// <summary>What in the contract could not be read, one line each; the rest still draws.</summary>
    public IReadOnlyList<string> Problems { get; private init; } = [];

    /// <summary>The empty blade's title.</summary>
    public string EmptyTitle => Blade.EmptyTitle;

    /// <summary>The empty blade's task line.</summary>
    public string EmptyBody => Blade.EmptyBody;

    /// <summary>The empty blade's title for a record count: the declared <c>titleFrom</c> template
    /// filled with <c>{count}</c>, or the plain title.</summary>
    public string EmptyTitleFor(string count) =>
        Blade.EmptyTitleFrom is { } from ? Fill(from, token => token == "count" ? count : null) : EmptyTitle;

    /// <summary>The empty blade's task line when a view declares none.</summary>
    public static string DefaultEmptyBody(string singular)
    {
        var noun = string.IsNullOrWhiteSpace(singular) ? "record" : singular.Trim();
        var article = "aeiouAEIOU".Contains(noun[0]) ? "an" : "a";
        return $"Select {article} {noun} in the list to see it here.";
    }

    /// <summary>
    /// Fills a template's <c>{token}</c> placeholders with <paramref name="token"/>'s answers. A
    /// token that answers null stays as written, so an unknown name shows rather than vanishing.
    /// </summary>
    public static string Fill(string template, Func<string, string?> token)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(token);
        return Placeholder.Replace(template, m => token(m.Groups[1].Value) ?? m.Value);
    }

    /// <summary>Parses a view contract. Malformed JSON throws <see cref="JsonException"/>; a contract
    /// that names no plural throws <see cref="MarkupException"/>; anything else unreadable is
    /// listed in <see cref="Problems"/>.</summary>
    public static MainViewContract Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new MarkupException("A view contract is a JSON object.");
        var plural = Str(root, "plural");
        if (string.IsNullOrWhiteSpace(plural))
            throw new MarkupException("A view contract names its records' plural (\"plural\").");

        var problems = new List<string>();
        var notDrawn = new List<string>();
        var singular = Str(root, "singular")
            ?? (plural.EndsWith('s') && plural.Length > 1 ? plural[..^1] : plural).ToLowerInvariant();
        var kinds = Strings(root, "kinds");

        var columns = new List<MainViewColumn>();
        var index = 0;
        foreach (var c in Items(root, "columns"))
        {
            var where = $"columns[{index++}]";
            var key = Str(c, "key");
            if (string.IsNullOrWhiteSpace(key)) { problems.Add($"{where}: a column names its key"); continue; }
            var width = Str(c, "width") ?? "*";
            GridLength track;
            try { track = PropertyValues.ParseGridLength(width); }
            catch (MarkupException error) { problems.Add($"{where} '{key}': {error.Message}"); track = GridLength.Star(1); width = "*"; }
            var floor = Num(c, "floor") ?? (track.Type == GridUnitType.Pixel ? track.Value : 80f);
            columns.Add(new MainViewColumn(key, Str(c, "label") ?? key, width, track, floor, Bool(c, "keep"),
                Int(c, "from"), Bool(c, "right"), Bool(c, "mono"), Str(c, "dot")!));
        }

        var ticks = new MainViewTicks(false, false, null!);
        if (Obj(root, "ticks") is { } t)
            ticks = new MainViewTicks(Bool(t, "enabled", true), Bool(t, "delete"), Str(t, "deleteConfirm")!)
            {
                BulkDesigned = Bool(t, "bulk"),
                SetActions = Strings(t, "setActions") ?? [],
                DeleteWhen = Str(t, "deleteWhen"),
            };

        MainViewFootAction? footAction = null;
        if (Obj(root, "footAction") is { } f)
        {
            var when = Str(f, "enableWhen");
            var condition = when is null ? null : MainViewFootAction.ParseCondition(when, kinds, singular);
            if (when is not null && condition is null)
                problems.Add($"footAction.enableWhen: '{when}' is not a condition the view reads — \"at least one (KIND )NOUN ticked\"");
            footAction = new MainViewFootAction(Str(f, "label"), Str(f, "glyph"), Str(f, "variant"), when, condition);
        }

        var foot = Obj(root, "foot");
        var derived = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Obj(root, "derived") is { } d)
            foreach (var p in d.EnumerateObject())
                derived[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();

        var headerActions = new List<MainViewHeaderAction>();
        foreach (var a in Items(root, "headerActions"))
            if (Str(a, "label") is { Length: > 0 } label)
                headerActions.Add(new MainViewHeaderAction(label, Str(a, "glyph") ?? "", Str(a, "variant") ?? "Secondary"));

        var blade = ReadBlade(Obj(root, "blade"), plural, singular, columns, problems, notDrawn);
        foreach (var member in root.EnumerateObject())
            if (!Known.Contains(member.Name))
                notDrawn.Add(member.Name + ": " + Shown(member.Value));
        foreach (var removed in Strings(root, "removedColumns") ?? []) notDrawn.Add("removedColumns: " + removed);
        foreach (var note in Strings(root, "designNotes") ?? []) notDrawn.Add("designNotes: " + note);

        return new MainViewContract
        {
            Plural = plural,
            Singular = singular,
            Subhead = Str(root, "subhead") ?? "",
            SearchHint = Str(root, "searchHint") ?? "Search " + plural.ToLowerInvariant(),
            Kinds = kinds,
            KindsFilter = Str(root, "kindsFilter") ?? "kind",
            Columns = columns,
            Ticks = ticks,
            FootAction = footAction,
            FootLeft = (foot is { } fl ? Str(fl, "left") : null) ?? "{count} " + plural.ToLowerInvariant(),
            ShownLine = foot is { } fs ? Str(fs, "shown") : null,
            FootRight = (foot is { } fr ? Str(fr, "right") : null) ?? "",
            Derived = derived,
            CanCreate = Bool(root, "canCreate"),
            NewLabel = Str(root, "newLabel"),
            HeaderActions = headerActions,
            ReadOnly = Bool(root, "readOnly"),
            ReadOnlyNote = Str(root, "readOnlyNote"),
            Blade = blade,
            NotDrawn = notDrawn,
            Problems = problems,
        };
    }

    private static MainViewBlade ReadBlade(JsonElement? element, string plural, string singular,
        IReadOnlyList<MainViewColumn> columns, List<string> problems, List<string> notDrawn)
    {
        var defaultTitle = columns.Count > 0 ? "{" + columns[0].Key + "}" : singular;
        if (element is not { } b)
            return new MainViewBlade(plural, DefaultEmptyBody(singular), defaultTitle, "", [], [])
            {
                EmptyTitleFrom = null,
                Incomplete = null,
            };

        var empty = Obj(b, "empty");
        var titleFrom = empty is { } e1 ? Str(e1, "titleFrom") : null;
        // A titleFrom that needs more than the count is a title the view cannot fill.
        if (titleFrom is not null && Placeholder.Matches(titleFrom).Any(m => m.Groups[1].Value != "count"))
            notDrawn.Add("blade.empty.titleFrom: " + titleFrom);

        MainViewIncomplete? incomplete = null;
        if (Obj(b, "incomplete") is { } inc)
            incomplete = new MainViewIncomplete(Str(inc, "lead") ?? singular, Strings(inc, "fields") ?? []);

        var actionItems = Items(b, "actions").ToList();
        var actions = new List<MainViewAction>();
        for (var i = 0; i < actionItems.Count; i++)
        {
            var a = actionItems[i];
            var name = Str(a, "name") ?? MainView.Slug(Str(a, "label") ?? "");
            if (name.Length == 0) { problems.Add($"blade.actions[{i}]: an action names itself (\"name\" or \"label\")"); continue; }
            var refusals = Items(a, "refusals")
                .Select(r => new MainViewRefusal(Str(r, "when") ?? "", Str(r, "rule") ?? ""))
                .ToList();
            actions.Add(new MainViewAction(name, Str(a, "label") ?? name, Str(a, "glyph"), Str(a, "variant") ?? "Secondary",
                i == 0, i == actionItems.Count - 1, Bool(a, "enabled", true), Str(a, "rule") ?? "", Str(a, "confirm"), refusals));
        }

        var sections = new List<MainViewSection>();
        var index = 0;
        foreach (var s in Items(b, "sections"))
        {
            var kind = Str(s, "kind") ?? "pairs";
            var label = Str(s, "label") ?? "";
            if (!DrawnSectionKinds.Contains(kind))
                notDrawn.Add($"blade.sections[{index}]: '{label}' is a {kind} section, which the blade does not draw");
            var pairs = Items(s, "fields")
                .Select(p => new MainViewPair(Str(p, "label") ?? Str(p, "key") ?? "", Str(p, "key")!, Str(p, "derive")!,
                    Str(p, "literal")!, Bool(p, "mono"), Str(p, "derive") is not null))
                .ToList();
            if (kind == "component" && Str(s, "component") is null)
                problems.Add($"blade.sections[{index}] '{label}': a component section names its component");
            sections.Add(new MainViewSection(label, kind, Bool(s, "open", true), pairs)
            {
                Columns = Strings(s, "columns") ?? [],
                EmptyNote = Str(s, "emptyNote"),
                Note = Str(s, "note"),
                Glyph = Str(s, "glyph"),
                Component = Str(s, "component"),
                ReadOnly = Bool(s, "readOnly"),
            });
            index++;
        }

        if (incomplete is not null && !sections.Any(sec => DrawnSectionKinds.Contains(sec.Kind)))
            notDrawn.Add("blade.incomplete: the blade draws no section for the line to stand above");

        return new MainViewBlade(
            (empty is { } e2 ? Str(e2, "title") : null) ?? plural,
            (empty is { } e3 ? Str(e3, "body") : null) ?? DefaultEmptyBody(singular),
            Str(b, "title") ?? defaultTitle,
            Str(b, "summary") ?? "",
            actions,
            sections)
        {
            EmptyTitleFrom = titleFrom,
            Incomplete = incomplete,
        };
    }

    /// <summary>A member's value as one short line.</summary>
    internal static string Shown(JsonElement value)
    {
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
        text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length > 80 ? text[..79] + "…" : text;
    }

    // ---- JSON reading: a missing member, or one of another kind, reads as absent ----

    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static bool Bool(JsonElement e, string name, bool fallback = false) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback,
        } : fallback;

    internal static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    internal static float? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : null;

    internal static JsonElement? Obj(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    internal static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList()
            : [];

    /// <summary>A string array's strings (non-strings dropped); null when the member is absent.</summary>
    internal static IReadOnlyList<string>? Strings(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : null;
}
