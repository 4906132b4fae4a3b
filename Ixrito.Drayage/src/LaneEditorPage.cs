using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// Route &gt; Lanes &gt; New, and Route &gt; Lanes &gt; Edit.
///
/// lanes.form.json draws the fields. The Port is read out from the origin terminal
/// rather than typed. The Kind switch (Facility or Zone) decides the rows of the
/// destination box, and it also names the read-only Service type.
///
/// Cancel and the title-bar Back are routed to <see cref="Closed"/>. Before the
/// round-trip, the page checks the route rule it can make itself and shows it as
/// advice. The store still decides on Save.
/// </summary>
public sealed class LaneEditorPage : Grid
{
    readonly LaneService _service;
    /// <summary>
    /// Every terminal choice, set by LoadAsync. These are the rows of the origin and
    /// destination boxes, and they are where the origin terminal's port is read.
    /// Empty until LoadAsync.
    /// </summary>
    IReadOnlyList<Terminal> _terminals = [];
    /// <summary>
    /// Port code to port name, built in LoadAsync from the port choices. It is used
    /// to show the port field. Empty until LoadAsync.
    /// </summary>
    IReadOnlyDictionary<string, string> _portNames = new Dictionary<string, string>();
    /// <summary>
    /// The port the origin terminal is in. It is set on Fill and on every origin-box
    /// pick while filling is off, and it is read unchanged at save time.
    /// </summary>
    string _portLocode = "";
    /// <summary>
    /// True while LoadAsync fills the boxes and the record. This keeps a change of the
    /// origin box from being taken as a person's edit.
    /// </summary>
    bool _filling;

    /// <summary>
    /// A null lane opens the page as a New lane. The form is then built in create mode, and the
    /// header shows "New" instead of the lane's code and name.
    /// </summary>
    public LaneEditorPage(LaneService service, Lane? lane)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = lane;
        Form = RecordForm.Build(
            DrayageContracts.Form("lanes.form.json"), lane is null);
        Form.Frame.RecordNoun = "lane";
        Form.Frame.ShowHeader(
            lane is null ? "New lane" : Title(lane),
            Form.Contract.Subline,
            lane is null ? "New" : "Unpriced");

        Origin.SelectionChanged += _ => OriginChanged();
        Kind.SelectionChanged += _ => KindChanged();
        Destination.SelectionChanged += _ => GateRoute();

        // Cancel and Back both report false and nothing is sent to the store.
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        // The save task goes to Working and is not awaited here, so the frame's handler returns at
        // once.
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(Form.Frame.Root, 0, 0);
    }

    /// <summary>
    /// Raised when the page leaves. It carries false on Cancel and on the title-bar
    /// Back, and true after a save that stored.
    /// </summary>
    public event Action<bool>? Closed;

    public event Action<Task>? Working;

    public FrameDispatcher? Ui { get; set; }

    public RecordForm Form { get; }

    /// <summary>
    /// The read-only port field. It is written from the origin terminal on every
    /// origin-box pick and on Fill.
    /// </summary>
    public TextBlock Port => Form.Field<TextBlock>("locode")
        ?? throw new InvalidOperationException("lanes.form.json has no read-only field 'locode'.");

    /// <summary>
    /// The port the origin terminal is in. This is the <c>PortLocode</c> each save sends.
    /// </summary>
    public string PortLocode => _portLocode;

    /// <summary>
    /// <i>Service type</i>, drawn read-only. The Kind switch names it: CY for a
    /// facility and SD for a zone. Fill writes the record's own value.
    /// </summary>
    public TextBlock ServiceType => ReadOnlyField("Service type");

    /// <summary>
    /// <i>Origin</i>: the terminal the lane starts at, as a LookupBox over the
    /// terminal choices.
    /// </summary>
    public LookupBox Origin => Form.Field<LookupBox>("originTerminalId")!;

    /// <summary>
    /// The Kind switch: <i>Facility</i> or <i>Zone</i>.
    /// </summary>
    public ComboBox Kind => Form.Field<ComboBox>("destKind")!;

    /// <summary>
    /// The destination the Kind switch opens. It lists a facility or a zone,
    /// whichever Kind is picked, and stays empty until one is.
    /// </summary>
    public LookupBox Destination => Form.Field<LookupBox>("destRef")!;

    /// <summary>
    /// The controls lanes.form.json left out (DrayageContracts.FormNotDrawn).
    /// </summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    /// <summary>
    /// The lane the page was opened over, or null on a New lane. Save treats null as a
    /// create and non-null as an edit, and an edit keeps the record's own code.
    /// </summary>
    public Lane? Editing { get; }

    /// <summary>
    /// Why the last save refused, in the store's own words. Null on a save that stored.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>
    /// The route rule the page checks itself. It is advisory only: null when the rule
    /// is met, and the reason when it is not. The save still goes to the store.
    /// </summary>
    public string? RouteRule { get; private set; }

    /// <summary>
    /// Loads the terminal and port choices, fills the origin box, and then fills the
    /// record.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Both choice lists are fetched before switching to the UI frame, and page fields are only
        // written after SwitchTo.
        var terminals = await _service.TerminalChoicesAsync(ct).ConfigureAwait(false);
        var ports = await _service.PortChoicesAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _terminals = terminals;
        // Grouping first keeps the first name when the port choices repeat a code. ToDictionary
        // alone would throw on a duplicate key.
        _portNames = ports.GroupBy(p => p.Locode).ToDictionary(g => g.Key, g => g.First().Name);
        // The flag is raised before the origin rows and the record are written, so the
        // SelectionChanged they fire is not taken as an edit. The finally block lowers it even if
        // Fill throws.
        _filling = true;
        try
        {
            SetRows(Origin, terminals.Select(TerminalRow));
            Form.Frame.LoadRecord(() => Fill(Editing));
        }
        finally
        {
            _filling = false;
        }
        // This runs once filling is done, so the rule reflects the loaded origin, port and kind.
        GateRoute();
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // A null Editing sends the record as a create.
        var saved = await _service.SaveAsync(Read(), Editing is null, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // On a refusal the page stays open, and Refusal keeps the store's text for callers to
        // read.
        if (!saved.Stored)
        {
            Refusal = saved.Refusal;
            Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
            return;
        }
        // Refusal is cleared before Closed(true), so a listener never sees an earlier refusal.
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    void OriginChanged()
    {
        // Skipped while filling, because Fill sets the port itself and keeps the record's
        // destination.
        if (_filling) return;
        ShowDestinations();
        FollowOrigin();
        Form.RefreshSave();
        GateRoute();
    }

    /// <summary>
    /// Port follows origin. The port field shows the port the picked terminal is in.
    /// When no pick resolved a port it shows the record's port, and when nothing was
    /// ever resolved it shows a dash.
    /// </summary>
    void FollowOrigin()
    {
        var origin = OriginTerminal;
        // A terminal with no port code leaves _portLocode as it was, so the record's port stays
        // shown and is saved.
        if (origin?.PortLocode is { Length: > 0 }) _portLocode = origin.PortLocode!;
        // This shows "code · name", or only the code when the name is missing or empty, or a dash
        // when no code is held.
        Port.Text = _portLocode.Length == 0 ? "—"
            : _portNames.TryGetValue(_portLocode, out var name) && name.Length > 0
                ? _portLocode + " · " + name
                : _portLocode;
    }

    void KindChanged()
    {
        ShowDestinations();
        // Nothing guards this while filling. Fill writes ServiceType after setting Kind, so the
        // record's own value wins over this one.
        ServiceType.Text = SelectedKind switch
        {
            LaneDestinationKind.Facility => "CY",
            LaneDestinationKind.Zone => "SD",
            _ => "—",
        };
        Form.RefreshSave();
        GateRoute();
    }

    /// <summary>
    /// Narrows the destination box to the kind the switch names. The pick is kept if
    /// it is still among the rows.
    /// </summary>
    void ShowDestinations()
    {
        // With no kind picked the destination box is emptied.
        if (SelectedKind is not { } kind)
        {
            SetRows(Destination, []);
            return;
        }
        var held = Destination.SelectedId;
        // The rows depend on the origin as well as the kind, which is why an origin change also
        // runs this.
        var choices = LaneService.DestinationChoices(_terminals, kind, Origin.SelectedId);
        SetRows(Destination, choices.Select(TerminalRow));
        // While filling, a held pick that is not among the rows is kept, so a loaded destination
        // is never cleared here.
        if (!_filling && held is not null && choices.All(t => t.Id != held)) Destination.SelectedId = null;
    }

    /// <summary>
    /// Asks LaneService.RouteRefusal for the rule the page can make itself. The rule
    /// is checked from the origin terminal, its port and the kind picked. The reason
    /// is shown while the rule holds.
    /// </summary>
    void GateRoute()
    {
        // This is recomputed on every origin, kind or destination change, and nothing here
        // disables Save.
        RouteRule = LaneService.RouteRefusal(OriginTerminal, _portLocode, SelectedKind);
        // The rule line is advisory: it shows the reason while the rule holds and
        // never gates Save.
        if (RouteRule is { } rule) Form.Frame.ShowSaveRule(rule, false);
    }

    /// <summary>
    /// The origin terminal the Origin box holds, found in _terminals, or null. The
    /// port field and the route rule both read it.
    /// </summary>
    Terminal? OriginTerminal => _terminals.FirstOrDefault(t => t.Id == Origin.SelectedId);

    /// <summary>
    /// Only the two display strings map. No selection or any other item gives null.
    /// </summary>
    LaneDestinationKind? SelectedKind => Kind.SelectedItem switch
    {
        "Facility" => LaneDestinationKind.Facility,
        "Zone" => LaneDestinationKind.Zone,
        _ => null,
    };

    void Fill(Lane? l)
    {
        // Fill(null) blanks every field for a New lane.
        Text("id").Text = l?.Code ?? "";
        Text("name").Text = l?.Name ?? "";
        // The invariant culture here matches the invariant parse in Read, so miles round-trip
        // unchanged.
        Text("miles").Text = l?.Miles?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        Origin.SelectedId = l?.OriginTerminalId is { Length: > 0 } t ? l.OriginTerminalId : null;
        // The record's port is set before FollowOrigin, so it stays the fallback when the origin
        // is missing, unknown or has no port.
        _portLocode = l?.PortLocode ?? "";
        FollowOrigin();
        // On a New lane -1 leaves no kind picked, which leaves the destination box empty.
        Kind.SelectedIndex = l is null ? -1 : Kind.Items.IndexOf(
            l.DestinationKind == LaneDestinationKind.Facility ? "Facility" : "Zone");
        // This must run after Origin and Kind are set and before Destination.SelectedId, so the
        // pick is among the rows.
        ShowDestinations();
        Destination.SelectedId = l?.DestinationRef is { Length: > 0 } d ? l.DestinationRef : null;
        // Written last so it overrides what KindChanged wrote when Kind was set.
        ServiceType.Text = l?.ServiceType ?? "—";
    }

    Lane Read()
    {
        var miles = Text("miles").Text.Trim();
        // An edit always sends Editing.Code, whatever the id field holds. With no kind picked the
        // enum's default is sent. NumberStyles.None rejects signs, spaces and separators: "120"
        // gives 120, while "1,200" or "-5" gives -1.
        return new Lane(
            Editing?.Code ?? Text("id").Text,
            Text("name").Text,
            // The port the page holds: the origin's, or the record's.
            _portLocode,
            Origin.SelectedId ?? "",
            SelectedKind ?? default,
            Destination.SelectedId ?? "",
            // Miles that cannot be parsed are sent as -1.
            miles.Length == 0 ? null : int.TryParse(miles,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : -1);
    }

    /// <summary>
    /// Example: code "L7" and name "Yard run" give "L7 · Yard run". An empty name gives "L7".
    /// </summary>
    static string Title(Lane l) => l.Name.Length > 0 ? l.Code + " · " + l.Name : l.Code;

    /// <summary>
    /// A terminal as a dropdown row: its id and its name.
    /// </summary>
    static Dictionary<string, string?> TerminalRow(Terminal t) =>
        Row(t.Id, ("name", t.Name));

    static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string?>> rows)
    {
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    static Dictionary<string, string?> Row(string id, params (string Key, string? Value)[] fields)
    {
        // Keys compare ordinally. "_id" holds the row id, and a field named "_id" would overwrite
        // it.
        var row = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["_id"] = id,
        };
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }

    TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException("lanes.form.json has no text field '" + key + "'.");

    /// <summary>
    /// A read-only field, found by its label. Each drawn row is a StackPanel holding a
    /// Label and then its control, so the match is made on the label text.
    /// </summary>
    TextBlock ReadOnlyField(string label)
    {
        foreach (var tab in Form.Contract.Tabs)
            foreach (var (_, pane) in Form.SectionFrames(tab.Label))
            {
                // This is a depth-first walk over each section pane, and the first row whose label
                // matches is returned.
                var stack = new Stack<UiElement>([pane]);
                while (stack.Count > 0)
                {
                    var e = stack.Pop();
                    if (e is StackPanel row && e.Children is { Count: >= 2 }
                        && row.Children[0] is Label l && l.Text == label
                        && row.Children[1] is TextBlock v)
                        return v;
                    foreach (var child in e.Children) stack.Push(child);
                }
            }
        // Reached only when no pane holds a row with that label.
        throw new InvalidOperationException(
            "lanes.form.json has no read-only field labelled '" + label + "'.");
    }
}
