namespace Ixrito.Drayage;

using System.Globalization;
using Application;
using Ixrito.Markup;

/// <summary>
/// Containers, by number. Where is this container, what is it carrying, and what does it cost to hold — and the
/// window where it becomes a dollar figure: a container past its last free day is charging <b>per diem</b> at the
/// line, bill or no bill.
/// </summary>
/// <remarks>
/// It reads its declaration and shows what that declares and nothing else: the load is <em>Orders</em>, the screen
/// and the printout are <em>Documents</em>, posting and adjusting are Accounting's, and the pure find on the left
/// names no table. There is still no appointment flow — the CTA only raises a request for the shell to route.
/// </remarks>
public sealed class ContainersPage : Grid, ICollapseAware
{
    /// <summary>The CTA. Disabled in the contract — there is no appointment flow yet — and every host arrives with one taken away, so the button disappears rather than disables.</summary>
    public const string AppointmentCommand = "action-1";

    /// <summary>What the list says when there is no store.</summary>
    public const string NoStore = "No database is connected, so there are no containers to list.";

    /// <summary>What the list says when the database is there but accounting is not composed into this host.</summary>
    public const string NotComposed = "Accounting is not composed in this host, so containers cannot show their lines and consignees.";

    private readonly ContainerService? _service;

    /// <summary>Every record on it — row cells, spine facts, dates — in container.view.json, not a switch.</summary>
    private sealed class ContainerRecords : IMainViewRecords
    {
        /// <summary>Nothing selected is what an action asks of, so none of these ask; one row ticked is what a bulk command asks of.</summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>
        /// The steamship line or consignee by its id, the name never copied onto the container. The display fallback
        /// is a fallback; conformance's seeded join is the check.
        /// </summary>
        private static string Org(OrganizationSummary? org, string id) => org?.TradingName ?? org?.Name ?? (id.Length == 0 ? "—" : "not in Accounting");

        /// <summary>Every record, by the key the view names.</summary>
        public string Cell(object row, string key) => CellOf((ContainerRow)row, key);

        /// <summary>Every record, by the key the view names — and those definitions are tested, so the grid reads what the design named.</summary>
        public static string CellOf(ContainerRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            Container c = r.Container;

            return key switch
            {
                "num" => c.Num,
                "size" => c.Size,
                "ssl" => Org(r.Line, c.SteamshipLineOrganizationId),
                "customer" or "consigneeId" => Org(r.Customer, c.CustomerOrganizationId),
                "terminal" => r.Terminal?.Name ?? (c.TerminalId.Length == 0 ? "—" : c.TerminalId),
                "mbl" => c.Mbl.Length > 0 ? c.Mbl : "—",
                "status" or "statusCell" => Order.Label(c.Status),
                "lfd" or "lfdCell" => c.LastFreeDay is { } lfd
                    ? lfd.ToString("d MMM", CultureInfo.InvariantCulture)
                        + (r.LfdDays == 0 && key == "lfdCell" ? " · today" : "")
                    : "—",
                "chassis" => c.Chassis.Length > 0 ? c.Chassis : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in containers.view.json."),
            };
        }

        /// <summary>The search, by hand, in the shape this list's cells hold.</summary>
        public bool Matches(object row, string search)
        {
            ContainerRow r = (ContainerRow)row;
            // A null or blank search matches every row.
            string text = search?.Trim() ?? "";
            return text.Length == 0
                   || r.Container.Num.Contains(Container.Normalise(text), StringComparison.OrdinalIgnoreCase)
                   || r.Container.Mbl.Contains(text, StringComparison.OrdinalIgnoreCase)
                   || CellOf(r, "customer").Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A number only the loaded rows can say — the one no contract names on its own.</summary>
        public string Derived(string token, IReadOnlyList<object> rows)
        {
            // The rows are cast to container rows once, before the token is chosen.
            IReadOnlyList<ContainerRow> held = [.. rows.Cast<ContainerRow>()];

            return token switch
            {
                "atOrPastLfd" => held.Count(r => r.LfdDays <= 0).ToString("N0", CultureInfo.InvariantCulture),
                "exposure" => Money(held.Where(r => r.LfdDays < 0).Sum(r => r.Container.PerDiem)),
                _ => "—",
            };
        }

        /// <summary>A spine pair: a key reads a row cell, a label with no key reads a fact, and a pair with neither keeps its own words.</summary>
        public string Pair(object row, MainViewPair pair)
        {
            Container c = ((ContainerRow)row).Container;

            // A pair naming a key reads the same cell text as the grid, so the two cannot
            // disagree.
            if (pair.Key is { } key)
            {
                return CellOf((ContainerRow)row, key);
            }

            return pair.Label switch
            {
                "Per diem" => Money(c.PerDiem) + " / day",
                "Genset" => c.Genset.Length > 0 ? c.Genset : "—",
                "Last changed" => c.ChangedAt?.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "—",
                _ => pair.Literal,
            };
        }

        /// <summary>The description, an identifier and an amount only.</summary>
        public string Summary(object row)
        {
            ContainerRow r = (ContainerRow)row;
            return $"{r.Container.Size} {CellOf(r, "ssl")} equipment on {CellOf(r, "mbl")}, consigned to {CellOf(r, "customer")}.";
        }

        /// <summary>The status, in English.</summary>
        public string Status(object row) => Order.Label(((ContainerRow)row).Container.Status);

        /// <summary>
        /// The orders the container is in — against the set the view declares; an order is a table, so a declared
        /// section cannot reach into one.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            ContainerRow r = (ContainerRow)row;

            return section.Label switch
            {
                "Orders" => [.. r.Orders.Select(o => (IReadOnlyList<string>)new[]
                {
                    o.LaneCode is { } lane ? $"{o.Ref} · {lane}" : o.Ref,
                    Order.Label(r.Container.Status),
                    "—",
                })],
                _ => [],
            };
        }

        /// <summary>
        /// The rule refused in words, when the action names one.
        /// </summary>
        /// <remarks>Appointment is disabled in the view and every host arrives with the flow taken away, so the button is <em>removed</em> rather than stepped out of — there is no pane holding its rule, so the grid would cut the text — and this branch earns its keep the first time either changes. Delete carries one in the document.</remarks>
        public string? Refusal(object row, MainViewAction action)
        {
            ContainerRow r = (ContainerRow)row;

            if (action.Name == AppointmentCommand)
            {
                // A container in any status other than Held gets no refusal. A Held one takes the
                // rule from the first declared refusal whose When mentions "Held", or null if the
                // view declares none.
                return r.Container.Status != ContainerStatus.Held
                    ? null
                    : action.Refusals.FirstOrDefault(x => x.When.Contains("Held", StringComparison.Ordinal))?.Rule;
            }

            return action.Name == "delete"
                ? ContainerService.DeleteRefusal(r.Container, r.Orders)
                : null;
        }
    }

    /// <summary>The UI thread the page lands its loads on.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>
    /// The collapse width lives on the view, so the page and the pane always agree on it.
    /// </summary>
    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    /// <summary>Every record on the pane: container.view.json in, grid and spine out.</summary>
    public MainView View { get; }

    /// <summary>Every delete it holds, bulk as well.</summary>
    public BulkDelete Bulk { get; }

    /// <summary>The page's chrome — the same every page states.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The list. The pane's, so this page does not open another one.</summary>
    public DataGrid Grid => View.List;

    /// <summary>What the declaration names that the pane does not draw.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>Whether an async load is in flight, the same channel every other grid uses.</summary>
    public event Action<Task>? Working;

    /// <summary>The one table's message on the pane's slot, or null.</summary>
    public string? Notice { get; private set; }

    /// <summary>Why the last delete was refused, or null.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The selected container, or null.</summary>
    public ContainerRow? Selected => View.Selected as ContainerRow;

    /// <summary>
    /// The appointment ask, raised with the container number rather than the call performed: Planning is not
    /// a dependency of this module.
    /// </summary>
    public event Action<string>? AppointmentRequested;

    /// <summary>
    /// Asks the host for the editor: the container to edit, or null for a new one.
    /// </summary>
    public event Action<Container>? EditorRequested;

    /// <summary>
    /// Requests the editor for a container the user has chosen, or — with none — for a new one, and only when there
    /// is a service to save it.
    /// </summary>
    public void RequestEditor(Container? container)
    {
        if (_service is not null)
        {
            // A null container is passed straight through and stands for "new". Without a service
            // nothing is raised at all, because nothing could save the result.
            EditorRequested?.Invoke(container!);
        }
    }

    /// <param name="service">The service, or null to show the store-less state.</param>
    public ContainersPage(ContainerService? service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("containers.view.json"), new ContainerRecords());
        // Bulk deletes pass no dialog, so each refusal is recorded and noted without closing
        // anything.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((ContainerRow)row, ct: ct), task => Working?.Invoke(task));

        View.Frame.ActionInvoked += name =>
        {
            switch (name)
            {
                case "delete" when Selected is { } s:
                    ConfirmDelete(s);
                    break;
                case "edit" when Selected is { } s:
                    RequestEditor(s.Container);
                    break;
                // Held is checked again here, so the request is never raised for a Held container
                // even if the button is invoked.
                case AppointmentCommand when Selected is { } s
                                             && s.Container.Status != ContainerStatus.Held:
                    AppointmentRequested?.Invoke(s.Container.Num);
                    break;
            }
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        View.List.SelectionChanged += _ => ShowNotice();
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);
        // This first empty render sets the empty message and the primary button's state before any
        // load arrives.
        Show([]);
    }

    /// <summary>Reads the list from the store and lands on the UI thread.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ContainerRow> rows = [];
        string? notice = null;

        if (_service is not null)
        {
            try
            {
                rows = await _service.ListAsync(ct).ConfigureAwait(false);
            }
            catch (AccountingNotComposedException)
            {
                notice = NotComposed;
            }
        }

        // Everything after this touches the grid and the frame, so the notice and rows are set
        // only once back on the UI thread. This assumes Ui has been assigned before any load.
        await FrameSwitch.SwitchTo(Ui!);
        Notice = notice;
        Show(rows);
    }

    /// <summary>You hand it rows; the rest is this page's job.</summary>
    public void Show(IReadOnlyList<ContainerRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The empty message checks for a missing store first, then the Accounting notice, then the
        // plain empty text.
        View.List.EmptyMessage = _service is null ? NoStore : Notice ?? "No container yet.";

        View.Show(rows);

        if (View.Frame.PrimaryButton is { } primary)
        {
            // New containers can only be created when there is a service to save them.
            primary.IsEnabled = _service is not null;
        }

        ShowNotice();
    }

    public override void Layout()
    {
        // The view is arranged to the page's bounds before the base layout runs.
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>Holds the confirmation until its answer arrives, as the customers page does — a dialog with no subscriber reads as a declined decline.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>Opens the confirmation, modal over the scene it is wired into.</summary>
    public Dialog ConfirmDelete(ContainerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        Dialog dialog = new()
        {
            Title = $"Delete {row.Container.Num}?",
            TitleGlyph = ModuleShell.GlyphFor("delete"),
            Width = 420,
        };

        Button cancel = new() { Text = "Cancel", Variant = ButtonVariant.Plain };
        Button delete = new() { Text = "Delete", Variant = ButtonVariant.Destructive, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);

        DeleteDialog = dialog;
        // The held dialog is cleared only when the scene reports it closed. With no scene it is
        // never shown, and DeleteDialog keeps it.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>Deletes the container when the store allows it, and says why when it does not.</summary>
    public async Task DeleteAsync(ContainerRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (_service is null)
        {
            return;
        }

        string? refusal = await _service.DeleteAsync(row.Container.Num, ct).ConfigureAwait(false);

        // The result is back on the UI thread before the dialog is closed and the refusal is
        // recorded.
        await FrameSwitch.SwitchTo(Ui!);
        dialog?.Close();
        Refusal = refusal;

        if (refusal is null)
        {
            // After a successful delete the list is re-read from the store rather than the row
            // removed locally.
            await RequeryAsync(ct).ConfigureAwait(false);
        }
        else
        {
            // On refusal the dialog is already closed, so the reason appears as a rule note on the
            // page.
            Frame.ShowRuleNote(refusal);
        }
    }

    /// <summary>Publishes the pane, replacing the notice left by the last render.</summary>
    private void ShowNotice()
    {
        // The Accounting notice takes precedence over the per diem warning for the selected row.
        // Only one notice is shown at a time.
        if (Notice is not null)
        {
            Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);
            return;
        }

        if (Selected is { LfdDays: < 0 } row)
        {
            Frame.ShowNotice(
                "Past its last free day",
                $"Per diem is running at {Money(row.Container.PerDiem)} a day.",
                InfoBarSeverity.Warning);
            return;
        }

        // With nothing to say, this clears whatever notice the last render left.
        Frame.ShowNotice(null, null);
    }

    /// <summary>A sum of money, written the same way everywhere it is shown.</summary>
    private static string Money(decimal amount) =>
        amount.ToString("N2", CultureInfo.InvariantCulture);

    // ----- MainView pane -----

    /// <summary>The pane detail, as data.</summary>
    public static string Cell(ContainerRow row, string key) => ContainerRecords.CellOf(row, key);
}
