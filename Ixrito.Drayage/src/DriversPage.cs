using System.Globalization;
using System.Text.RegularExpressions;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// A driver is not an applicant, so the list deletes rather than approves, and a row names the driver and
/// the company together; a driver with no Organization still lists.
/// </summary>
public sealed partial class DriversPage : Grid, ICollapseAware
{
    /// <summary>What the page shows with no store behind it.</summary>
    public const string NoStore = "No database is connected, so there are no drivers to list.";

    /// <summary>
    /// The note a connected database shows in place of its drivers when Accounting was left out of the
    /// composition. Distinct from <see cref="NoStore"/>: here there *is* a store, it just holds no
    /// Organizations to read a name from.
    /// </summary>
    public const string NotComposed = "Accounting is not composed in this host, so drivers cannot show their names.";

    private readonly DriverService _service;

    public DriversPage(DriverService service)
    {
        _service = service;

        View = new(DrayageContracts.View("drivers.view.json"), new DriverRecords());
        // Bulk deletes go through the same DeleteAsync as the single delete, so each row is
        // checked against the same refusal rule and the host awaits the work.
        Bulk = new(View, (row, ct) => DeleteAsync((DriverRow)row, ct), work => Working?.Invoke(work));

        View.Frame.ActionInvoked += name =>
        {
            if (name == "delete" && Selected is { } row) Working?.Invoke(DeleteAsync(row));
            if (name == "edit" && Selected is { } edit) RequestEditor(edit);
            // The editor opens in subcontractor mode only for a payroll driver. For a driver who
            // is already subcontracted, the control answers through Refusal instead.
            if (name == VendorCommand && Selected is { Driver: { Subcontracted: false } } vendor) RequestEditor(vendor, true);
            if (name == OffTodayCommand && Selected is { } off) Working?.Invoke(ToggleOffTodayAsync(off));
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);
        // Draws the empty state before any requery, so the page first shows the no-store or
        // no-driver text.
        Show([]);
    }

    /// <summary>Fills the frame.</summary>
    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    public MainView View { get; }

    public BulkDelete Bulk { get; }

    public MainViewFrame Frame => View.Frame;

    public DataGrid Grid => View.List;

    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    public DriverRow? Selected => View.Selected as DriverRow;

    /// <summary>
    /// Raised with a task the page started from a control but did not await itself, for the host to await.
    /// </summary>
    public event Action<Task>? Working;

    /// <summary>The frame's dispatcher the page returns to after a store call.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The words on the controls this view declares no text for.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>Raised with the row to edit (null for a new driver) and whether to enable it as a subcontractor.</summary>
    public event Action<DriverRow?, bool>? EditorRequested;

    /// <summary>
    /// Asks the host to open the one editor for this view. Only a page with a store, and with Accounting
    /// composed in it, opens the editor.
    /// </summary>
    public void RequestEditor(DriverRow? row, bool subcontract = false)
    {
        // This is the same condition that enables the primary button in Show. With no store, or
        // with Accounting not composed, a request is silently dropped.
        if (_service is not null && Notice is null) EditorRequested?.Invoke(row, subcontract);
    }

    /// <summary>
    /// The control that opens the editor to enable the selected payroll driver as a subcontractor.
    /// </summary>
    public const string VendorCommand = "action-1";

    /// <summary>What the vendor control answers for a driver who already is a subcontractor.</summary>
    public const string OpensInAccounting = "Opens in Accounting — not linked yet.";

    /// <summary>The one-off "off today" toggle on a driver's row.</summary>
    public const string OffTodayCommand = "action-2";

    /// <summary>Why the list is empty when Accounting is not composed; set by each requery.</summary>
    public string? Notice { get; private set; }

    /// <summary>The rule the last delete was refused by, if any.</summary>
    public string? Refusal { get; private set; }

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        IReadOnlyList<DriverRow> rows = [];
        string? notice = null;
        // Only a missing Accounting module is turned into a notice. Any other store failure
        // propagates to whoever awaits the requery, and the list is left as it was.
        if (_service is not null) try { rows = await _service.ListAsync(ct).ConfigureAwait(false); }
        catch (AccountingNotComposedException) { notice = NotComposed; }
        // The store call above resumes off the UI thread, so this switch back to the frame's
        // dispatcher must come before Notice and the list are touched.
        await FrameSwitch.SwitchTo(Ui);
        Notice = notice;
        Show(rows);
    }

    public void Show(IReadOnlyList<DriverRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The empty-list text is chosen in this order: the Accounting notice, then the no-store
        // text, then the plain "no driver" text.
        View.List.EmptyMessage = Notice ?? (_service is null ? NoStore : "No driver yet.");
        View.Show(rows.Cast<object>().ToArray());
        // The primary button is disabled under the same rule RequestEditor uses, so a new driver
        // cannot be started without a store and Accounting.
        if (Frame.PrimaryButton is { } primary) primary.IsEnabled = _service is not null && Notice is null;
        // Show reads the Notice left by the last requery, so a direct call repeats that requery's
        // warning.
        if (Notice is not null) Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);
    }

    /// <summary>
    /// Flips the row's one-off "off today" state and requeries. No-op with no service.
    /// </summary>
    public async Task ToggleOffTodayAsync(DriverRow row, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // With no store this returns without requerying and without raising anything.
        if (_service is null) return;
        await _service.ToggleOffTodayAsync(row.Driver.OrganizationId, ct).ConfigureAwait(false);
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(DriverRow row, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_service is null) return;
        // The driver is keyed by its OrganizationId for deletes and the off-today toggle.
        var refusal = await _service.DeleteAsync(row.Driver.OrganizationId, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Refusal = refusal;
        // On a refusal the list is not requeried, so the row stays visible next to the rule note.
        // Refusal is reset on every delete, including successful ones.
        if (refusal is not null) Frame.ShowRuleNote(refusal);
        else await RequeryAsync(ct).ConfigureAwait(false);
    }

    public static string Cell(DriverRow row, string key) => DriverRecords.CellOf(row, key);

    public static string Insurance(DrayageDriver d) =>
        (d.Insurer.Length > 0 ? d.Insurer : "—") + (d.InsuranceExpiry is { } e ? ", expires " + e.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// A missing date shows as a dash. The format is invariant, for example "3 Mar 2025".
    /// </summary>
    static string Date(DateOnly? d) => d?.ToString("d MMM yyyy", CultureInfo.InvariantCulture) ?? "—";

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Token();

    private sealed class DriverRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);
        static string Dash(string s) => s.Length > 0 ? s : "—";
        public string Cell(object row, string key) => CellOf((DriverRow)row, key);

        /// <summary>
        /// The name column: the driver's initial and last name where the row's name is the registered one
        /// and both parts are given, else the row's name.
        /// </summary>
        public static string ColumnName(DriverRow r)
        {
            // For a row whose name is the registered one, First "Ana" and Last "Ruiz" show as "A.
            // Ruiz". The comparison is ordinal, so a difference only in case keeps the full name.
            if (r.Name.Equals(r.RegisteredName, StringComparison.Ordinal)
                && r.Driver.First.Length > 0 && r.Driver.Last.Length > 0)
                return $"{r.Driver.First[0]}. {r.Driver.Last}";
            return r.Name;
        }

        /// <summary>The table cell behind one of drivers.view.json's keys.</summary>
        public static string CellOf(DriverRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var driver = r.Driver;
            return key switch
            {
                "name" => ColumnName(r),
                "registered" or "recordName" => r.RegisteredName,
                "subCell" => driver.Subcontracted ? "Subcontractor · Vendor" : "Payroll",
                "domicile" => Dash(r.Domicile),
                "endorse" => Dash(driver.Endorsements),
                "cdl" => Dash(driver.Cdl),
                "hours" => DriverService.HoursLeft(r),
                "tax" => Dash(r.Organization?.TaxId ?? ""),
                "status" => r.Organization?.Status.ToString() ?? "—",
                "first" => Dash(driver.First),
                "last" => Dash(driver.Last),
                "twic" => Dash(driver.Twic),
                "cap" => driver.TripsPerDay is { } n ? n.ToString(CultureInfo.InvariantCulture) : "—",
                "settle" => Dash(driver.Settlement),
                "insurer" or "insurance" => Insurance(driver),
                "insuranceExpiry" => Date(driver.InsuranceExpiry),
                "contactId" => r.Contact is not { } contact ? "—"
                    : contact.Phone.Length > 0 ? contact.Name + " · " + contact.Phone : contact.Name,
                "offDutyOn" => r.OffToday ? "today" : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in drivers.view.json."),
            };
        }

        public bool Matches(object row, string? search)
        {
            var r = (DriverRow)row;
            var text = search?.Trim() ?? "";
            // A null, empty or whitespace-only search matches every row. Otherwise the text is
            // matched without case against the name, the registered name or the CDL.
            return text.Length == 0 || r.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.RegisteredName.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Driver.Cdl.Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var all = rows.Cast<DriverRow>().ToList();
            return token switch
            {
                "subcontracted" => all.Count(r => r.Driver.Subcontracted).ToString("N0", CultureInfo.InvariantCulture),
                "payroll" => all.Count(r => !r.Driver.Subcontracted).ToString("N0", CultureInfo.InvariantCulture),
                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            var r = (DriverRow)row;
            // The driver's own trading name comes first, then the Organization's. An empty string
            // counts as absent.
            if (pair.Label == "Trading name")
                return r.Driver.TradingName is { Length: > 0 } t ? t
                    : r.Organization?.TradingName is { Length: > 0 } d ? d
                    : "—";
            // A pair that names a key goes through CellOf, which throws for a key the view does
            // not define.
            return pair.Key is { } key ? CellOf(r, key)
                : pair.Label switch
                {
                    "Full name"   => r.RegisteredName,
                    "Roles"       => r.Organization is { Roles: { Count: > 0 } roles }
                                        ? string.Join(" · ", roles) : "—",
                    "Subcontracted" => r.Driver.Subcontracted ? "Yes" : "No",
                    "Vendor role"   => r.Organization?.IsVendor == true ? "On the base contract" : "Not added",
                    _             => pair.Literal,
                };
        }

        public string Summary(object row)
        {
            var r = (DriverRow)row;
            var payment = r.Driver.Subcontracted
                ? "Subcontractor — a vendor you hire to do your moves." : "On payroll.";
            return $"{payment} {Dash(r.Domicile)} · {Dash(r.Driver.Endorsements)} · {DriverService.HoursLeft(r)}.";
        }

        public string? Status(object row) => ((DriverRow)row).Organization?.Status.ToString();

        public string ActionLabel(object row, MainViewAction action) => action.Name switch
        {
            VendorCommand    => ((DriverRow)row).Driver.Subcontracted ? "Open vendor account" : "Enable as subcontractor",
            OffTodayCommand  => ((DriverRow)row).OffToday ? "Back on duty" : "Off today",
            _                => action.Label,
        };

        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            // Only the Trips section has rows; every other section returns none.
            if (section.Label != "Trips") return [];
            var r = (DriverRow)row;
            var list = new List<IReadOnlyList<string>>();
            // Each trip becomes three cells. A dated trip reads like "3 Mar " followed by its
            // window; an undated one shows only the window.
            list.AddRange(r.Trips.Select(IReadOnlyList<string> (t) => [
                $"{t.OrderRef} · Trip {t.Seq}", t.Status.ToString(),
                t.Date is { } d ? d.ToString("d MMM", CultureInfo.InvariantCulture) + " " + t.Window : t.Window,
            ]));
            return list;
        }

        public IReadOnlyList<string> SectionLines(object row, MainViewSection section)
        {
            if (section.Label != "Address" || ((DriverRow)row).Organization is not { } o) return [];
            var address = o.Address;
            // Empty parts are dropped: City "Austin", State "TX" and PostalCode "78701" give
            // "Austin, TX 78701", and with no state it reads "Austin 78701".
            var line = string.Join(" ", new[]
            {
                string.Join(", ", new[] { address.City, address.State }.Where(s => s.Length > 0)),
                address.PostalCode,
            }.Where(s => s.Length > 0));
            var list = new List<string>();
            // Lines that are empty or whitespace only are left out, so a driver with no
            // Organization or no address gets no lines.
            list.AddRange(new[] { address.Line1, address.Line2, line, address.Country }.Where(s => s.Trim().Length > 0)); return list;
        }
        public string? Refusal(object row, MainViewAction action)
        {
            var r = (DriverRow)row;
            return action.Name switch
            {
                "delete"        => DriverService.DeleteRefusal(r),
                VendorCommand   => !r.Driver.Subcontracted ? null
                                   : r.InsuranceLapsed
                                     ? action.Refusals.FirstOrDefault()?.Rule is { } rule
                                         ? Token().Replace(rule, m => m.Groups[1].Value switch
                                         {
                                             "insuranceExpiry" => Date(r.Driver.InsuranceExpiry),
                                             _ => m.Value,
                                         })
                                       : OpensInAccounting
                                     : OpensInAccounting,
                _               => null,
            };
        }
    }
}
