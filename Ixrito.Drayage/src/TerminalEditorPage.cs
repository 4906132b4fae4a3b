using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The terminal form, drawn from <c>terminals.form.json</c>; rows from
/// <see cref="TerminalService"/>. It does not re-state the refusals — they are on the service. What the file
/// cannot say — the operator's gate contacts, the port's time zone, the gate phone, asking again after each
/// change — is here.
/// </summary>
public sealed class TerminalEditorPage : Grid
{
    private readonly TerminalService _service;
    private bool _loading;
    private Dictionary<string, string> _portZones = new(StringComparer.Ordinal);

    public TerminalEditorPage(TerminalService service, Terminal? terminal = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = terminal;

        // Operator and Gate contact are looked-up links, filtered by the choice above them.
        Form = RecordForm.Build(DrayageContracts.Form("terminals.form.json"), IsNew);
        Form.Frame.RecordNoun = "terminal";
        Form.Frame.ShowHeader(IsNew ? "New terminal" : terminal!.Name,
                              Form.Contract.Subline, IsNew ? "New" : null);

        Port.DisplayTemplate = "{locode} · {name}";
        GateContact.DisplayTemplate = "{name} · {title}";
        Operator.SelectionChanged += _ => { if (!_loading) Working?.Invoke(OperatorChangedAsync()); };
        Port.SelectionChanged += _ =>
        {   // The port fills the zone when there is nothing there.
            // The zone is filled only when it is blank and the port has a known zone, so a chosen
            // zone is never overwritten.
            if (!_loading && string.IsNullOrEmpty(Choice("timeZone"))
                && Port.SelectedId is { } code && _portZones.TryGetValue(code, out var zone))
                Pick("timeZone", zone);
        };
        GateContact.SelectionChanged += _ => { if (!_loading) Working?.Invoke(ShowPhoneAsync()); };

        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0; ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1)); Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    /// <summary>What the file cannot draw.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.FormNotDrawn(Form.Contract);

    public RecordForm Form { get; }
    public Terminal? Editing { get; }
    /// <summary>
    /// A terminal without an Id, or with an empty one, counts as new.
    /// </summary>
    public bool IsNew => Editing is not { Id.Length: > 0 };

    /// <summary>The SMDG code, drawn read-only.</summary>
    public TextBlock Smdg => Form.Field<TextBlock>("smdg")
                          ?? throw new InvalidOperationException("terminals.form.json has no read-only field 'smdg'.");

    /// <summary>
    /// Why the last save stopped, or null. The frame shows the same words as a save rule; this keeps them
    /// as well.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>Fires when the page closes: true after an accepted save, false on cancel or back.</summary>
    public event Action<bool>? Closed;

    /// <summary>The dispatcher the page returns to after each await. Assigned by the host.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>Hands a handler's task to the host.</summary>
    public event Action<Task>? Working;

    // The phone is shown but not kept on the terminal.
    public LookupBox Port => Form.Field<LookupBox>("port");
    public LookupBox Operator => Form.Field<LookupBox>("operatorOrganizationId");
    public LookupBox GateContact => Form.Field<LookupBox>("gateContactId");
    public TextBlock Phone => ReadOnlyField("Phone");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var operators = await _service.OperatorChoicesAsync(ct).ConfigureAwait(false);
        var ports = await _service.PortChoicesAsync(ct).ConfigureAwait(false);
        // A contact list is fetched only when the terminal already has an operator. A new terminal
        // starts with no contacts until an operator is picked.
        var contacts = Editing?.OperatorOrganizationId is { Length: > 0 } owner
            ? await _service.GateContactChoicesAsync(Editing.OperatorOrganizationId, ct).ConfigureAwait(false)
            : Array.Empty<(string Id, string Name, string Title)>();
        var phone = Editing?.GateContactId is { Length: > 0 } contactId
            ? await _service.GatePhoneAsync(Editing.GateContactId, ct).ConfigureAwait(false) : "";

        // All fetches run off the UI context first. Only after this switch are controls touched,
        // so nothing below may move above it.
        await FrameSwitch.SwitchTo(Ui);
        // Fill sets Operator, Port and GateContact. Without this flag each of those would start a
        // contact refetch, a phone lookup or a zone fill in the middle of loading.
        _loading = true;
        try
        {
            SetRows(Operator, operators.Select(o => Row(o.Id, ("name", o.Name))));
            SetRows(Port, ports.Select(p => Row(p.Locode, ("locode", p.Locode), ("name", p.Name))));
            // ToDictionary throws if two ports share a locode. Lookups stay ordinal, matching the
            // rows.
            _portZones = ports.ToDictionary(p => p.Locode, p => p.TimeZone, StringComparer.Ordinal);
            SetRows(GateContact, contacts.Select(c => Row(c.Id, ("name", c.Name), ("title", c.Role))));

            // Rows must be in place before Fill so that the stored ids can find their rows.
            Form.Frame.LoadRecord(() => Fill(Editing, phone));

            if (Editing is not null)
            {
                var op = operators.FirstOrDefault(o => o.Id == Editing.OperatorOrganizationId);
                // The header gains the operator's status only when the operator is among the
                // choices. Otherwise the header from the constructor stays.
                if (op is not null) Form.Frame.ShowHeader(Editing.Name, Form.Contract.Subline, op.Status.ToString());
            }
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Refills the gate contact from the operator above it, and clears the one it had when the new
    /// operator does not list it.
    /// </summary>
    public async Task OperatorChangedAsync(CancellationToken ct = default)
    {
        // With no operator, an empty id is sent rather than null.
        var contacts = await _service.GateContactChoicesAsync(Operator.SelectedId ?? "", ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        // The selection is taken before the rows are swapped. After SetRows it may no longer match
        // any row.
        var held = GateContact.SelectedId;
        SetRows(GateContact, contacts.Select(c => Row(c.Id, ("name", c.Name), ("title", c.Role))));
        // The contact and its phone are cleared only when the new list lacks it. A contact the new
        // operator still lists is kept.
        if (held is not null && !contacts.Any(c => c.Id == held))
        {
            GateContact.SelectedIndex = -1;
            Phone.Text = "";
        }
    }

    public async Task ShowPhoneAsync(CancellationToken ct = default)
    {
        var phone = await _service.GatePhoneAsync(GateContact.SelectedId ?? "", ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Phone.Text = phone;
    }

    /// <summary>
    /// Saves in the host's context. Leaves it open on a refusal, with the refusal shown as a save rule;
    /// closes it once the save is accepted.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var saved = await _service.SaveAsync(Read(), ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        // A refusal with no words still shows a rule, with empty text, and the page stays open.
        if (!saved.Stored) { Refusal = saved.Refusal; Form.Frame.ShowSaveRule(saved.Refusal ?? "", true); return; }

        // Refusal is reset only on an accepted save, just before the page closes.
        Refusal = null;
        Form.Frame.MarkSaved(); Closed?.Invoke(true);
    }

    public override void Layout()
    {
        // Width goes to the frame before the base layout measures children.
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private void Fill(Terminal? t, string phone)
    {
        Text("name").Text = t?.Name ?? "";
        Text("firms").Text = t?.Firms ?? "";
        Text("gate").Text = t?.Gate ?? "";
        var kind = Form.Field<ComboBox>("kind");
        var generated = TerminalFacts.KindLabel(TerminalKind.Cfs);
        // The Generated label may not be in the file's list. It is added so a stored Generated
        // kind can still be picked. The check keeps repeated loads from adding it twice.
        if (!kind.Items.Contains(generated)) kind.Items.Add(generated);
        Pick("kind", TerminalFacts.KindLabel(t?.Kind ?? TerminalKind.Marine));
        Pick("appt", t?.AppointmentSystem ?? "");
        Pick("pool", t?.ChassisPool ?? "");
        // Null stays blank, so "not known" survives a save unchanged through Read.
        Pick("dual", t?.DualTransactions == null ? "" : t.DualTransactions == true ? "Yes" : "No");
        Pick("timeZone", t?.TimeZone ?? "");
        Port.SelectedId = t is { PortLocode.Length: > 0 } ? t.PortLocode : null;
        Smdg.Text = t is { Smdg.Length: > 0 } ? t.Smdg : "— (entered by hand)";

        // The catalogue owns the place; hand-entered ones edit.
        var fromCatalogue = t?.FromCatalogue == true;
        Text("name").IsEnabled = !fromCatalogue;
        // Catalogue terminals lock name and port. Other fields stay editable.
        Port.IsEnabled = !fromCatalogue;

        Operator.SelectedId = t is { OperatorOrganizationId.Length: > 0 } ? t.OperatorOrganizationId : null;
        GateContact.SelectedId = t is { GateContactId.Length: > 0 } ? t.GateContactId : null;
        Phone.Text = phone;
    }

    /// <summary>
    /// Catalogue id, SMDG, address and coordinates are not on the form. They pass through from
    /// Editing, or come out empty or null for a new terminal.
    /// </summary>
    private Terminal Read() =>
        new(Editing?.Id ?? "", Text("name").Text, Operator.SelectedId ?? "", Text("firms").Text,
            Choice("kind") switch { "Rail ramp" => TerminalKind.RailRamp, "Depot" => TerminalKind.Depot, "CFS" => TerminalKind.Cfs, _ => TerminalKind.Marine },
            Port.SelectedId ?? "", Text("gate").Text, Choice("appt"), Choice("pool"),
            Choice("dual") switch { "Yes" => true, "No" => false, _ => null },
            GateContact.IsEnabled ? GateContact.SelectedId ?? "" : "", Choice("timeZone"),
            Editing?.CatalogueId ?? "", Editing?.Smdg ?? "", Editing?.Address ?? "", Editing?.Latitude, Editing?.Longitude);

    // ---- form helpers ----

    /// <summary>Swaps a box's rows in place, keeping the list object the box holds.</summary>
    private static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string>> rows)
    {
        // Clearing and refilling the same list keeps any reference the box holds valid.
        box.Rows.Clear();
        box.Rows.AddRange(rows);
    }

    private static Dictionary<string, string> Row(string id, params (string Key, string Value)[] fields)
    {
        // "_id" is set first, so a field named "_id" would overwrite it.
        var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }

    private void Pick(string key, string value)
    {
        var box = Form.Field<ComboBox>(key);
        // IndexOf gives -1 for a value not listed, which clears the box instead of throwing. Empty
        // values therefore leave it blank.
        box.SelectedIndex = box.Items.IndexOf(value);
    }

    private string Choice(string key) => Form.Field<ComboBox>(key)?.SelectedItem ?? "";
    private TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException($"terminals.form.json has no text field '{key}'.");

    /// <summary>The value drawn beside a read-only label.</summary>
    private TextBlock ReadOnlyField(string label)
    {
        foreach (var tab in Form.Contract.Tabs)
            foreach (var (_, frame) in Form.SectionFrames(tab.Label))
            {
                // Depth-first search over every tab and section. The first row whose first child
                // is a matching label and whose second is a TextBlock wins.
                var stack = new Stack<UiElement>([frame]);
                while (stack.Count > 0)
                {
                    var el = stack.Pop();
                    if (el is StackPanel { Children.Count: >= 2 } row && row.Children[0] is Label l && l.Text == label
                        && row.Children[1] is TextBlock value) return value;
                    foreach (var child in el.Children) stack.Push(child);
                }
            }
        throw new InvalidOperationException($"terminals.form.json has no read-only field labelled '{label}'.");
    }
}
