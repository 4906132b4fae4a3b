/*
 * Drives the editor for one shipping line, whether it is new or an existing row. It wraps a
 * contract-built RecordForm and wires its events to the service calls. LoadAsync fetches
 * organizations, desk contacts, contact reach, per diem tiers and terminals off the UI thread,
 * then fills the controls in one pass. While it fills, _filling keeps the selection handlers
 * quiet. Changing the organization reloads the desk contacts, and changing the desk contact
 * reloads the phone and email. SaveAsync builds a ShippingLineDraft from the controls, then either
 * shows the refusal or saves terminal links and raises Closed(true).
 */
using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

public sealed class ShippingLineEditorPage : Grid
{
  /// <summary>
  /// Both the link key of the Terminals tab and the column that holds a linked terminal's id, so
  /// SaveAsync reads ids back under the same key.
  /// </summary>
  public const string TerminalKey = "terminalId";

  /// <summary>
  /// Read each time the PickerRows lambda runs rather than captured once, so the picker offers
  /// whatever LoadAsync stored last.
  /// </summary>
  private IReadOnlyList<LinkedTerminal> _terminalChoices = System.Array.Empty<LinkedTerminal>();
  public const string TerminalsTab = "Terminals";

  public const string PerDiemTab = "Per diem";
  public RecordForm Form { get; }
  public ShippingLineRow? Editing { get; }

  private readonly ShippingLineService _service;
  /// <summary>
  /// True while code sets selections itself, so the SelectionChanged handlers do not start service
  /// calls for values that are already loaded.
  /// </summary>
  private bool _filling;

  /// <summary>
  /// Placeholder id for a typed-in organization that does not exist yet; SaveAsync sends the typed
  /// name instead of an id when it is selected.
  /// </summary>
  public const string NewOrganizationPick = "new-organization";

  /// <summary>
  /// Must be assigned before LoadAsync, OrganizationChangedAsync, ShowReachAsync or SaveAsync run,
  /// because each of them switches back to it after awaiting the service.
  /// </summary>
  public FrameDispatcher Ui { get; set; } = null!;
  public event Action<bool>? Closed;

  public event Action<Task>? Working;

  public ShippingLineEditorPage(ShippingLineService service, ShippingLineRow? editing)
  {
    _service = service ?? throw new ArgumentNullException(nameof(service));
    Editing = editing;
    Form = RecordForm.Build(DrayageContracts.Form("shipping-lines.form.json"), editing is null);
    Form.Frame.RecordNoun = "shipping line";
    Form.Frame.ShowHeader(
      editing is null ? "New shipping line" : ShippingLinesPage.Name(editing),
      Form.Contract.Subline,
      editing is null ? "New" : editing.Organization?.Status.ToString() ?? "Not in Accounting");
    Form.AddRequested += (key, add) =>
    {
      if (key == "organizationId") AskNewOrganization(add);
    };
    Organization.SelectionChanged += _ =>
    {
      if (!_filling) Working?.Invoke(OrganizationChangedAsync());
    };
    Desk.SelectionChanged += _ =>
    {
      if (!_filling) Working?.Invoke(ShowReachAsync());
    };
    PerDiem.Changed += CheckPerDiemRule;
    Form.Frame.CancelRequested += () => Closed?.Invoke(false);
    Form.Frame.BackRequested += () => Closed?.Invoke(false);
    Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());
    RowSpacing = 0;
    ColumnSpacing = 0;
    Rows.Add(GridLength.Star());
    Columns.Add(GridLength.Star());
    Add(Form.Frame.Root, 0, 0);
  }

  public IReadOnlyList<string> NotDrawn
    => DrayageContracts.FormNotDrawn(Form.Contract);

  public CollectionTab PerDiem
    => Form.Collection(PerDiemTab)
       ?? throw new InvalidOperationException(
         "shipping-lines.form.json draws no Per diem tab.");

  public TextBox FreeDays => Form.Field<TextBox>("perDiem.freeDays");

  public PerDiemSchedule ReadPerDiem()
  {
    // NumberStyles.None accepts digits only, so a sign or inner spaces fail. For example, "7"
    // gives 7, blank gives 0, and "7 days" or "-3" gives -1.
    var freeDays = int.TryParse(
      FreeDays.Text.Trim(),
      NumberStyles.None,
      CultureInfo.InvariantCulture,
      out var parsedDays)
      ? parsedDays
      : FreeDays.Text.Trim().Length == 0 ? 0 : -1;
    // An unparseable fromDay becomes 0. A blank toDay becomes null, which means an open-ended
    // tier, and an unparseable toDay becomes 0. A dailyRate such as "12.50" parses, while "1,250"
    // gives -1 because thousands separators are excluded.
    return new PerDiemSchedule(
      freeDays,
      PerDiem.Values.Select(r => new PerDiemTier(
        r.GetValueOrDefault("sizeGroup") ?? "",
        int.TryParse(r.GetValueOrDefault("fromDay"), NumberStyles.None,
                     CultureInfo.InvariantCulture, out var f) ? f : 0,
        r.GetValueOrDefault("toDay") is { Length: > 0 } td
          ? int.TryParse(td, NumberStyles.None, CultureInfo.InvariantCulture, out var t) ? t : 0
          : null,
        decimal.TryParse(r.GetValueOrDefault("dailyRate"), NumberStyles.Number & ~NumberStyles.AllowThousands,
                         CultureInfo.InvariantCulture, out var d) ? d : -1)).ToArray());
  }

  /// <summary>
  /// Runs on every Per diem edit and once after loading, and flags the tab from
  /// PerDiemSchedule.Refusal applied to the current values.
  /// </summary>
  private void CheckPerDiemRule() =>
    PerDiem.RuleBroken = PerDiemSchedule.Refusal(ReadPerDiem())
      == "Tiers of one size do not overlap; the last tier is open-ended. Per diem is days past free time × the tier’s daily rate, raised on PDM-210-DAY.";

  public CollectionTab Terminals
    => Form.Collection(TerminalsTab)
       ?? throw new InvalidOperationException(
         "shipping-lines.form.json draws no Terminals tab.");

  public string? Refusal { get; private set; }
  public string? NewOrganizationName { get; private set; }

  public Dialog? NewOrganizationDialog { get; private set; }

  public LookupBox Organization => Form.Field<LookupBox>("organizationId");
  public LookupBox Desk => Form.Field<LookupBox>("deskContactId");
  public TextBox Scac => Form.Field<TextBox>("scac");
  public TextBlock Phone => ReadOnlyField("Phone");
  public TextBlock Email => ReadOnlyField("Email");

  public async Task LoadAsync(CancellationToken ct = default)
  {
    // Every service read happens before switching to the UI thread. For a new line, the desk
    // choices, reach and linked terminals stay empty.
    var organizations = await _service.OrganizationChoicesAsync(Editing?.Line.OrganizationId, ct).ConfigureAwait(false);
    var desk = Editing is null
      ? System.Array.Empty<(string ContactId, string Name, string Role)>()
      : await _service.DeskChoicesAsync(Editing.Line.OrganizationId, ct).ConfigureAwait(false);
    var reach = Editing is null
      ? (ContactPhone: "", ContactEmail: "")
      : await _service.DeskReachAsync(Editing.Line.DeskContactId, ct).ConfigureAwait(false);
    var linked = Editing is null
      ? System.Array.Empty<LinkedTerminal>()
      : await _service.LinkedTerminalsAsync(Editing.Line.OrganizationId, ct).ConfigureAwait(false);
    var terminalChoices = await _service.TerminalChoicesAsync(ct)
      .ConfigureAwait(false);
    // From here on, the code touches controls, so it has to run on the UI thread.
    await FrameSwitch.SwitchTo(Ui);
    _filling = true;
    try
    {
      SetRows(Organization, organizations.Select(o => Row(o.Id, ("registeredName", o.Name))));
      SetRows(Desk, desk.Select(c => Row(c.ContactId, ("name", c.Name), ("title", c.Role))));
      Form.Frame.LoadRecord(() =>
      {
        Organization.SelectedId = Editing?.Line.OrganizationId;
        Scac.Text = Editing?.Line.Scac ?? "";
        // An empty stored desk id means that no contact is selected.
        Desk.SelectedId = Editing?.Line.DeskContactId is { Length: > 0 } d ? d : null;
        Phone.Text = reach.ContactPhone;
        Email.Text = reach.ContactEmail;
        var per = Editing?.Line.PerDiem;
        FreeDays.Text = per?.FreeDays.ToString(CultureInfo.InvariantCulture) ?? "";
        PerDiem.Show((per?.Tiers ?? System.Array.Empty<PerDiemTier>()).Select(t =>
          (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
          {
            ["sizeGroup"] = t.SizeGroup,
            ["fromDay"] = t.FromDay.ToString(CultureInfo.InvariantCulture),
            ["toDay"] = t.ToDay?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["dailyRate"] = t.DailyRate.ToString("0.00", CultureInfo.InvariantCulture),
          }));
        Terminals.Show(linked.Select(t =>
          (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
          {
            [TerminalKey] = t.TerminalId,
            ["name"] = t.Name,
            ["firms"] = t.Firms,
            ["port"] = t.Port,
          }));
      });
      _terminalChoices = terminalChoices;
      Terminals.LinkKey = TerminalKey;
      Terminals.PickerRows = _ => _terminalChoices.Select(t =>
        (object)new Dictionary<string, string>(StringComparer.Ordinal)
        {
          ["_id"] = t.TerminalId,
          ["name"] = t.Name,
          ["firms"] = t.Firms,
          ["port"] = t.Port,
        });
    }
    finally { _filling = false; }
    // Runs only after _filling is cleared, so the rule check and the save state reflect the fully
    // loaded values.
    CheckPerDiemRule();
    Form.RefreshSave();
  }

  /// <summary>
  /// The Add button stays disabled until the name has a non-blank character. If Scene is null, the
  /// dialog is built and returned but not shown.
  /// </summary>
  public Dialog AskNewOrganization(RecordFormAdd add)
  {
    ArgumentNullException.ThrowIfNull(add);
    var name = new TextBox { AutoSize = true, Placeholder = add.TakesLabel ?? "Name" };
    var dialog = new Dialog
    {
      Title = add.Label,
      TitleGlyph = ModuleShell.GlyphFor("add"),
      Width = 420,
      Content = name,
    };
    var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
    var confirm = new Button { Text = "Add", Variant = ButtonVariant.Primary, IsEnabled = false };
    name.TextChanged += text => confirm.IsEnabled = text.Trim().Length > 0;
    cancel.Clicked += dialog.Close;
    confirm.Clicked += () =>
    {
      PickNewOrganization(name.Text);
      dialog.Close();
    };
    dialog.Buttons.Add(cancel);
    dialog.Buttons.Add(confirm);
    NewOrganizationDialog = dialog;
    // The close callback clears NewOrganizationDialog, so the property is non-null only while the
    // dialog is open.
    Scene?.ShowDialog(dialog, () => NewOrganizationDialog = null);
    return dialog;
  }

  /// <summary>
  /// Blank input is ignored. Any earlier placeholder row is removed first, so at most one "(new)"
  /// row exists, and it gets selected.
  /// </summary>
  public void PickNewOrganization(string? name)
  {
    var entered = (name ?? "").Trim();
    if (entered.Length == 0) return;
    NewOrganizationName = entered;
    Organization.Rows.RemoveAll(r => r is Dictionary<string, string> d && d["_id"] == NewOrganizationPick);
    Organization.Rows.Add(Row(NewOrganizationPick, ("registeredName", entered + " (new)")));
    Organization.SelectedId = NewOrganizationPick;
    Form.RefreshSave();
  }

  public async Task OrganizationChangedAsync(CancellationToken ct = default)
  {
    // The placeholder has no real id, so desk choices are requested with "" for it.
    var id = Organization.SelectedId is { } t && t != NewOrganizationPick ? t : "";
    if (Organization.SelectedId != NewOrganizationPick) NewOrganizationName = null;
    var people = await _service.DeskChoicesAsync(id, ct).ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    var held = Desk.SelectedId;
    SetRows(Desk, people.Select(c => Row(c.ContactId, ("name", c.Name), ("title", c.Role))));
    // The desk selection survives if that contact still belongs to the new organization. Otherwise
    // the selection and its reach are cleared.
    if (held is not null && !people.Any(c => c.ContactId == held))
    {
      Desk.SelectedIndex = -1;
      Phone.Text = "";
      Email.Text = "";
    }
  }

  public async Task ShowReachAsync(CancellationToken ct = default)
  {
    // No desk selection asks for the reach of "", which replaces the phone and email shown.
    var reach = await _service.DeskReachAsync(Desk.SelectedId ?? "", ct).ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    Phone.Text = reach.ContactPhone;
    Email.Text = reach.ContactEmail;
  }

  public async Task SaveAsync(CancellationToken ct = default)
  {
    var draftOrg = Organization.SelectedId;
    var organizationId = draftOrg == NewOrganizationPick ? null : draftOrg;
    var name = draftOrg == NewOrganizationPick ? NewOrganizationName : null;
    var scac = Scac.Text;
    // A disabled desk box always saves no desk contact.
    var desk = Desk.IsEnabled ? Desk.SelectedId ?? "" : "";
    var draft = new ShippingLineDraft(organizationId, name, scac, desk,
                                      Editing is null, ReadPerDiem());
    var saved = await _service.SaveAsync(draft, ct).ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    if (!saved.Stored)
    {
      // The save was refused, but the organization was already created. The placeholder is swapped
      // for the real id so that a retry sends that id instead of creating the organization again.
      if (saved.CreatedOrganizationId is { } created && NewOrganizationName is { } entered)
      {
        Organization.Rows.RemoveAll(r => r is Dictionary<string, string> d && d["_id"] == NewOrganizationPick);
        Organization.Rows.Add(Row(created, ("registeredName", entered)));
        _filling = true;
        try { Organization.SelectedId = created; }
        finally { _filling = false; }
        NewOrganizationName = null;
      }
      Refusal = saved.Refusal;
      Form.Frame.ShowSaveRule(saved.Refusal ?? "", true);
      return;
    }
    // Terminal links are saved only for an existing line and only after the line itself was
    // stored.
    if (Editing is not null)
      await _service.SaveLinksAsync(saved.Line.OrganizationId,
        Terminals.Values.Select(v => v.GetValueOrDefault(TerminalKey) ?? "").ToArray(), ct).ConfigureAwait(false);
    // Needed again because the awaited link save may resume off the UI thread.
    await FrameSwitch.SwitchTo(Ui);
    Refusal = null;
    Form.Frame.MarkSaved();
    Closed?.Invoke(true);
  }

  public override void Layout()
  {
    // The frame takes the current width before the base grid arranges it.
    Form.Frame.ApplyWidth(Bounds.Width);
    base.Layout();
  }

  private static void SetRows(LookupBox box, IEnumerable<Dictionary<string, string>> rows)
  {
    box.Rows.Clear();
    box.Rows.AddRange(rows);
  }

  /// <summary>
  /// Every row carries its id under "_id", the key that the placeholder removal and the picker rows
  /// also use. A field named "_id" would overwrite it.
  /// </summary>
  private static Dictionary<string, string> Row(string id, params (string Field, string Value)[] fields)
  {
    var row = new Dictionary<string, string>(StringComparer.Ordinal) { ["_id"] = id };
    foreach (var (field, value) in fields) row[field] = value;
    return row;
  }

  /// <summary>
  /// Phone and Email call this on every access. It searches every tab's section frames depth-first,
  /// returns the first label match, and throws if there is none.
  /// </summary>
  private TextBlock ReadOnlyField(string label)
  {
    foreach (var tab in Form.Contract.Tabs)
      foreach (var (_, frame) in Form.SectionFrames(tab.Label))
      {
        // The pairs nest (label, then its value in the next Grid), so walk rather
        // than scan one level.
        var pending = new Stack<UiElement>([frame]);
        while (pending.Count > 0)
        {
          var node = pending.Pop();
          if (node is StackPanel { Children.Count: >= 2 } pair &&
              pair.Children[0] is Label l && l.Text == label &&
              pair.Children[1] is TextBlock t)
            return t;
          foreach (var child in node.Children) pending.Push(child);
        }
      }
    throw new InvalidOperationException(
      $"shipping-lines.form.json has no read-only field labelled '{label}'.");
  }
}
