using Ixrito.Application;
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Shared;

namespace Ixrito.Drayage;

/// <summary>
/// The drayage module as the workbench sees it: its own<see cref="ModuleShell"/>, the composition root
/// underneath, and a load entry point the host calls once at startup.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="LoadAsync"/> requeries the registers in one call. It is the startup path.
/// </para>
/// </remarks>
public sealed class DrayageHostedModule : IHostedModule
{
    private readonly DrayageApp _app;

    /// <summary>
    /// A shell with no data behind it, for the build and for hosts that do not call
    /// <see cref="LoadAsync"/>.
    /// </summary>
    public DrayageHostedModule()
        : this(DrayageUseCases.None)
    {
    }

    /// <summary>
    /// The module over a host's use cases.
    /// </summary>
    /// <param name="useCases">The use cases the host built and will requery over; <see cref="DrayageUseCases.None"/> when it does not serve this module.</param>
    /// <param name="dispatcher">Where rows land; <c>null</c> writes the bound collections directly, which a load off the UI thread cannot do.</param>
    /// <param name="parties">The host's organization and contact editors; <c>null</c> editors resolve no workspace.</param>
    /// <param name="mapTiles">The host's basemap tile layer; <c>null</c> leaves the drawing grid alone.</param>
    public DrayageHostedModule(DrayageUseCases useCases, FrameDispatcher? dispatcher = null,
        IPartyEditors? parties = null, DrayageMapTiles? mapTiles = null)
    {
        // The shell document is described here, and its note is kept only by this constructor. The
        // constructor that takes a ShellDescription leaves ShellNote null.
        _app = Compose(DrayageShellDocument.TryDescribe(out var note), useCases ?? DrayageUseCases.None,
            dispatcher, parties, mapTiles);
        ShellNote = note;
    }

    /// <summary>The module over a shell description the host supplies.</summary>
    /// <param name="description">The host's read of the constructed rail.</param>
    public DrayageHostedModule(ShellDescription description)
        : this(description, DrayageUseCases.None)
    {
    }

    /// <param name="description">The host's read of the constructed rail.</param>
    /// <param name="useCases">As on the main constructor.</param>
    /// <param name="dispatcher">As on the main constructor.</param>
    /// <param name="parties">As on the main constructor.</param>
    /// <param name="mapTiles">As on the main constructor.</param>
    public DrayageHostedModule(ShellDescription description, DrayageUseCases useCases,
        FrameDispatcher? dispatcher = null, IPartyEditors? parties = null, DrayageMapTiles? mapTiles = null) =>
        _app = Compose(description, useCases ?? DrayageUseCases.None, dispatcher, parties, mapTiles);

    private static DrayageApp Compose(ShellDescription description, DrayageUseCases useCases,
        FrameDispatcher? dispatcher, IPartyEditors? partyEditors, DrayageMapTiles? mapTiles)
    {
        // A null editor source is replaced here, so the party handlers below never need a null
        // check; with it, editors resolve no workspace.
        var parties = partyEditors ?? NoPartyEditors.Instance;
        var placeService = useCases.Places;
        var terminalService = useCases.Terminals;
        var shell = new DrayageShell(description);

        var home = new DrayageHomePage(useCases.Operations)
        {
            Ui = dispatcher,
            StatusLine = useCases.StatusLine,
        };
        // Home navigates through the rail rather than showing pages directly, so the selection
        // handler's requery also runs.
        home.NavigateRequested += d => shell.SelectDestination(d);

        // One ledger for the whole workspace's background work.
        var work = new PendingWork();

        var billing = new BillingPage(useCases.Billing)
        {
            Ui = dispatcher,
        };
        billing.Working += work.Track;

        var places = new PlacesPage(placeService)
        {
            Ui = dispatcher,
        };
        places.Working += work.Track;
        var terminals = new TerminalsPage(terminalService)
        {
            Ui = dispatcher,
        };
        // The places page reads terminal rows lazily through this delegate, so it always sees the
        // current terminal list rather than a snapshot taken at composition.
        places.Terminals = () => terminals.AllRows;
        terminals.Working += work.Track;
        var shippingLines = new ShippingLinesPage(useCases.ShippingLines)
        {
            Ui = dispatcher,
        };
        shippingLines.Working += work.Track;
        var lanes = new LanesPage(useCases.Lanes)
        {
            Ui = dispatcher,
        };
        lanes.Working += work.Track;
        var rates = new RatesPage(useCases.Rates)
        {
            Ui = dispatcher,
        };
        rates.Working += work.Track;
        // Both rate editors of this workspace open the same editor; only where Close lands differs. On
        // Rates it is Rates; on a tariff's own rate it is the basket, because that is where it was opened from.
        void OpenRate(Ixrito.Drayage.Application.Rate? rate, string? tariffId, UiElement back, Func<Task> reread)
        {
            var rateService = useCases.Rates;
            // A host without a rate service gets no editor, and the request is dropped silently.
            // Every editor handler below follows the same rule for its own service.
            if (rateService is null)
            {
                return;
            }

            var editor = new RateEditorPage(rateService, rate, tariffId)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            // Closed is wired before the page is shown and before its load starts, so a close
            // raised during the load is not missed.
            editor.Closed += saved =>
            {
                shell.ShowPage(back);
                if (saved)
                {
                    work.Track(reread());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        }

        // From Rates the edit returns to Rates with no tariff id.
        rates.EditorRequested += rate => OpenRate(rate, null, rates, () => rates.RequeryAsync());

        // The basket is an activity of Rates, not a register of this rail. A tariff is a grouped set of
        // rates; the rail carries what they rate, and the basket is where they are grouped.
        var tariffs = new TariffsPage(useCases.Tariffs)
        {
            Ui = dispatcher,
        };
        tariffs.Working += work.Track;
        rates.TariffsRequested += () =>
        {
            shell.ShowPage(tariffs);
            work.Track(tariffs.RequeryAsync());
        };
        // The new rate is bound to the tariff only by this id, and Close returns to the basket
        // rather than to Rates.
        tariffs.NewRateRequested += carried =>
        {
            // Carried by id, not the tariff itself.
            OpenRate(null, carried.Id, tariffs, () => tariffs.RequeryAsync());
        };
        tariffs.EditorRequested += tariff =>
        {
            var tariffService = useCases.Tariffs;
            if (tariffService is null)
            {
                return;
            }

            var editor = new TariffEditorPage(tariffService, tariff)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            // A rate raised from inside the tariff editor closes back to the basket, not to the
            // tariff editor, so the open tariff edit is left behind.
            editor.NewRateRequested += carried => OpenRate(null, carried.Id, tariffs, () => tariffs.RequeryAsync());
            editor.Closed += saved =>
            {
                shell.ShowPage(tariffs);
                if (saved)
                {
                    work.Track(tariffs.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };

        var quotes = new QuotesPage(useCases.Quotes, useCases.Bookings)
        {
            Ui = dispatcher,
        };
        var bookings = new BookingsPage(useCases.Bookings)
        {
            Ui = dispatcher,
        };
        var orders = new OrdersPage(useCases.Orders)
        {
            Ui = dispatcher,
        };
        var cities = new CitiesPage(useCases.Cities)
        {
            Ui = dispatcher,
        };
        cities.Working += work.Track;
        cities.NavigateRequested += destination => shell.SelectDestination(destination);
        // The map page is built without a dispatcher and is shared into ServiceArea. It has no
        // entry in the page map.
        var mapWorking = new MapPage(useCases.Map, mapTiles);
        var serviceArea = new ServiceAreaPage(mapWorking, useCases.ServiceArea, useCases.Places)
        {
            Ui = dispatcher,
        };
        serviceArea.Working += work.Track;
        serviceArea.Panel.Changed += () => work.Track(cities.RequeryAsync());
        var zones = new ZonesPage(useCases.Zones)
        {
            Ui = dispatcher,
        };
        zones.Working += work.Track;
        var appointments = new AppointmentsPage(useCases.Appointments)
        {
            Ui = dispatcher,
            StatusLine = useCases.StatusLine,
        };
        appointments.Working += work.Track;
        var dispatch = new DispatchPage(useCases.Dispatch)
        {
            Ui = dispatcher,
            StatusLine = useCases.StatusLine,
        };
        var yard = new YardPage(useCases.Yard)
        {
            Ui = dispatcher,
            StatusLine = useCases.StatusLine,
        };
        yard.Working += work.Track;
        var yards = new YardsPage(useCases.Yard)
        {
            Ui = dispatcher,
        };
        yards.Working += work.Track;
        // Yards, the list, is reached from Yard, the single-yard page. Opening one requeries Yard
        // for that id, while selecting Yard from the rail requeries it with no id.
        yard.YardsRequested += () =>
        {
            shell.ShowPage(yards);
            work.Track(yards.RequeryAsync());
        };
        yards.OpenRequested += id =>
        {
            shell.ShowPage(yard);
            work.Track(yard.RequeryAsync(id));
        };
        yards.EditorRequested += row =>
        {
            var yardService = useCases.Yard;
            if (yardService is null)
            {
                return;
            }

            var editor = new YardEditorPage(yardService, row)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(yards);
                if (saved)
                {
                    work.Track(yards.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        dispatch.Working += work.Track;
        var drivers = new DriversPage(useCases.Drivers)
        {
            Ui = dispatcher,
        };
        drivers.Working += work.Track;
        drivers.EditorRequested += (row, subcontract) =>
        {
            var driverService = useCases.Drivers;
            if (driverService is null)
            {
                return;
            }

            var editor = new DriverEditorPage(driverService, row, subcontract)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(drivers);
                if (saved)
                {
                    work.Track(drivers.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        var containers = new ContainersPage(useCases.Containers)
        {
            Ui = dispatcher,
        };
        containers.Working += work.Track;
        var equipment = new EquipmentPage(useCases.Equipment)
        {
            Ui = dispatcher,
        };
        equipment.Working += work.Track;
        // Borrowed: the editor belongs to Containers, which owns the service and reads a box through it.
        containers.EditorRequested += row =>
        {
            var containerService = useCases.Containers;
            if (containerService is null)
            {
                return;
            }

            var editor = new ContainerEditorPage(containerService, row)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(containers);
                if (saved)
                {
                    work.Track(containers.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };

        // Borrowed likewise: the editor is Equipment's and reads one unit through the equipment service.
        equipment.EditorRequested += unit =>
        {
            var equipmentService = useCases.Equipment;
            if (equipmentService is null)
            {
                return;
            }

            var editor = new EquipmentEditorPage(equipmentService, unit)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(equipment);
                if (saved)
                {
                    work.Track(equipment.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };

        orders.Working += work.Track;
        quotes.Working += work.Track;
        bookings.Working += work.Track;

        // A booked quote is a new booking, so Bookings is re-read.
        quotes.Booked += () => work.Track(bookings.RequeryAsync());

        bookings.EditorRequested += (booking, tab) =>
        {
            var bookingService = useCases.Bookings;
            if (bookingService is null)
            {
                return;
            }

            var editor = new BookingEditorPage(bookingService, booking, useCases.Orders)
            {
                Ui = dispatcher,
                Rating = useCases.Rating,
                OpenOn = tab,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(bookings);
                if (saved)
                {
                    work.Track(bookings.RequeryAsync());
                }
            };
            // A raised order returns to the booking editor, not to Orders, so both the editor's
            // own order list and the Orders register are re-read after a save.
            editor.RaiseOrderRequested += bookingRef => OpenOrder(null, bookingRef, editor,
                () =>
                {
                    work.Track(editor.RefreshOrdersAsync());
                    work.Track(orders.RequeryAsync());
                });
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        // From Orders, Close returns to Orders and only that register is re-read.
        orders.EditorRequested += (order, tab) =>
            OpenOrder(order, null, orders, () => work.Track(orders.RequeryAsync()), tab);

        // afterSave borrowed like bookings.Closed: the two editors share Order's register but are reached
        // from different pages, and each caller decides what in its own page a finished edit must refresh.
        void OpenOrder(Ixrito.Drayage.Application.Order? order, string? fromBooking, UiElement back, Action afterSave,
            string? openOn = null)
        {
            var orderService = useCases.Orders;
            if (orderService is null)
            {
                return;
            }

            var editor = new OrderEditorPage(orderService, order, fromBooking, useCases.Trips)
            {
                Ui = dispatcher,
                OpenOn = openOn,
                Rating = useCases.Rating,
            };
            // The trip is handed to Dispatch before Dispatch is selected, so the pick is already
            // waiting when the page shows.
            editor.PickDriverRequested += tripRef =>
            {
                dispatch.PickOnLoad(tripRef);
                shell.SelectDestination("Dispatch");
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(back);
                if (saved)
                {
                    afterSave();
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        }

        // The organizations and contacts lists are the two callers of the same two editors, so the
        // create and edit paths are defined once. The focus runs on the UI thread after the list is re-read.
        async Task RequeryAndFocus(Func<CancellationToken, Task> requery, Action focus)
        {
            // The requery may finish off the UI thread because of ConfigureAwait(false). The
            // switch to the dispatcher has to come before focus, which touches bound rows.
            await requery(default).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(dispatcher);
            focus();
        }

        var organizations = new OrganizationsPage(useCases.Parties)
        {
            Ui = dispatcher,
        };
        var contacts = new ContactsPage(useCases.Parties)
        {
            Ui = dispatcher,
        };

        // Replacing the list rather than mounting beside it.
        var partyHost = new PartyEditorHost(shell.ShowPage, work.Track, dispatcher);

        // The create and edit paths differ only in the id passed to the party editor. After a
        // save, the list is re-read and then focused on the id the editor returns.
        organizations.CreateRequested += () => work.Track(partyHost.OpenAsync(
            () => parties.OrganizationAsync(),
            organizations,
            organizations.Frame.ShowRuleNote,
            id => RequeryAndFocus(organizations.RequeryAsync, () => organizations.Focus(id))));
        organizations.EditRequested += organizationId => work.Track(partyHost.OpenAsync(
            () => parties.OrganizationAsync(organizationId),
            organizations,
            organizations.Frame.ShowRuleNote,
            id => RequeryAndFocus(organizations.RequeryAsync, () => organizations.Focus(id))));
        contacts.CreateRequested += () => work.Track(partyHost.OpenAsync(
            () => parties.ContactAsync(),
            contacts,
            contacts.Frame.ShowRuleNote,
            id => RequeryAndFocus(contacts.RequeryAsync, () => contacts.Focus(id))));
        contacts.EditRequested += contactId => work.Track(partyHost.OpenAsync(
            () => parties.ContactAsync(contactId),
            contacts,
            contacts.Frame.ShowRuleNote,
            id => RequeryAndFocus(contacts.RequeryAsync, () => contacts.Focus(id))));

        // The workspace bar's Booking shortcut: the editor with nothing loaded.
        shell.NewBookingInvoked += () => bookings.RequestEditor(null);
        // The requery and lookup run as tracked background work. The owner's editor opens once its
        // list has loaded, not when the charge is clicked.
        billing.EditRequested += charge => work.Track(OpenChargeOwner(charge));

        async Task OpenChargeOwner(Ixrito.Drayage.Application.Charge charge)
        {
            // Owner kinds other than Quote, Booking and Order fall through without opening
            // anything.
            switch (charge.OwnerKind)
            {
                case ChargeOwnerKind.Quote:
                    await quotes.RequeryAsync();
                    // The charge's owner is looked up by Ref in the freshly requeried rows. If it
                    // is not there, for example because it was deleted since, nothing opens and no
                    // message is shown.
                    if (quotes.View.Source.OfType<QuoteRow>().FirstOrDefault(r => r.Quote.Ref == charge.OwnerRef) is { } q)
                    {
                        quotes.RequestEditor(q.Quote, "Charges");
                    }

                    break;
                case ChargeOwnerKind.Booking:
                    await bookings.RequeryAsync();
                    if (bookings.View.Source.OfType<BookingRow>().FirstOrDefault(r => r.Booking.Ref == charge.OwnerRef) is { } b)
                    {
                        bookings.RequestEditor(b.Booking, "Charges");
                    }

                    break;
                case ChargeOwnerKind.Order:
                    await orders.RequeryAsync();
                    if (orders.View.Source.OfType<OrderRow>().FirstOrDefault(r => r.Order.Ref == charge.OwnerRef) is { } o)
                    {
                        orders.RequestEditor(o.Order, "Charges");
                    }

                    break;
            }
        }

        quotes.EditorRequested += (quote, tab) =>
        {
            var quoteService = useCases.Quotes;
            if (quoteService is null)
            {
                return;
            }

            var editor = new QuoteEditorPage(quoteService, quote, useCases.Bookings)
            {
                Ui = dispatcher,
                Rating = useCases.Rating,
                OpenOn = tab,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(quotes);
                if (saved)
                {
                    work.Track(quotes.RequeryAsync());
                    // A quote booked from its editor is a new booking, as the list's own Book is.
                    if (editor.Status == QuoteStatus.Converted) work.Track(bookings.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        places.EditorRequested += place =>
        {
            if (placeService is null)
            {
                return;
            }

            // The names of the terminals at the place being edited.
            var terminalsAt = place is null
                ? new List<string>()
                : terminals.AllRows.Where(r => r.Terminal.PortLocode == place.Locode)
                    .Select(r => r.Terminal.Name)
                    .ToList();
            var editor = new PlaceEditorPage(placeService, place, terminalsAt)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            // Unlike the other editors, the load starts before Closed is wired and before the page
            // is shown. The Closed subscription still comes before any user action can raise it.
            work.Track(editor.LoadAsync());
            editor.Closed += saved =>
            {
                shell.ShowPage(places);
                if (saved)
                {
                    work.Track(places.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
        };
        terminals.EditorRequested += terminal =>
        {
            if (terminalService is null)
            {
                return;
            }

            var editor = new TerminalEditorPage(terminalService, terminal)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(terminals);
                if (saved)
                {
                    work.Track(terminals.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        shippingLines.EditorRequested += row =>
        {
            var lineService = useCases.ShippingLines;
            if (lineService is null)
            {
                return;
            }

            var editor = new ShippingLineEditorPage(lineService, row)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(shippingLines);
                if (saved)
                {
                    work.Track(shippingLines.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        lanes.EditorRequested += lane =>
        {
            var laneService = useCases.Lanes;
            if (laneService is null)
            {
                return;
            }

            var editor = new LaneEditorPage(laneService, lane)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(lanes);
                if (saved)
                {
                    work.Track(lanes.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        zones.EditorRequested += zone =>
        {
            var zoneService = useCases.Zones;
            if (zoneService is null)
            {
                return;
            }

            var editor = new ZoneEditorPage(zoneService, zone)
            {
                Ui = dispatcher,
            };
            editor.Working += work.Track;
            editor.Closed += saved =>
            {
                shell.ShowPage(zones);
                if (saved)
                {
                    work.Track(zones.RequeryAsync());
                }
            };
            shell.ShowPage(editor);
            work.Track(editor.LoadAsync());
        };
        // A container number opens Appointments with that container's appointment picked.
        containers.AppointmentRequested += number =>
        {
            // PickOnShow is set before the destination changes, so it is in place when the
            // selection handler requeries Appointments.
            appointments.PickOnShow(number);
            shell.SelectDestination("Appointments");
        };

        // A terminal opens Appointments scrolled to its own.
        terminals.AppointmentsRequested += id =>
        {
            // The same ordering holds here: the scroll target is set before Appointments is
            // selected and requeried.
            appointments.ScrollOnShow(id);
            shell.SelectDestination("Appointments");
        };

        var pages = new Dictionary<string, UiElement>(StringComparer.Ordinal)
        {
            ["Home"] = home,
        };
        // Every entity row of the rail must have a page. An unmatched name throws during
        // composition, so adding a rail entity without adding its case here makes construction
        // fail at startup rather than quietly showing nothing.
        foreach (var destination in DrayageShell.Destinations.Entities)
        {
            pages[destination] = destination switch
            {
                "Ports" => places,
                "Terminals" => terminals,
                "Shipping lines" => shippingLines,
                "Lanes" => lanes,
                "Rates" => rates,
                "Quotes" => quotes,
                "Bookings" => bookings,
                "Orders" => orders,
                "Containers" => containers,
                "Zones" => zones,
                "Drivers" => drivers,
                "Organizations" => organizations,
                "Contacts" => contacts,
                _ => throw new InvalidOperationException($"The rail's {destination} row has no page."),
            };
        }

        // Stub pages go in after the rail's own destinations and before the fixed extras, so a
        // stub never overwrites a built page; a destination named in NotBuilt and also among the
        // rail's entities would lose its built page here.
        foreach (var (destination, older) in NotBuilt)
        {
            pages[destination] = new StubPage(destination, older);
        }

        // These pages are keyed by fixed text, not taken from the rail's entity list. Any rail row
        // with one of these exact names reaches them, and a row whose text differs in spelling or
        // case finds nothing because the map compares ordinally.
        pages["Cities"] = cities;
        pages["Service area"] = serviceArea;
        pages["Billing"] = billing;
        pages["Dispatch"] = dispatch;
        pages["Appointments"] = appointments;
        pages["Yard"] = yard;
        pages["Equipment"] = equipment;
        // The home page is shown before Home is selected, so the frame already holds a page if the
        // selection handler has not yet been attached. That handler is attached only further down,
        // so this selection does not trigger a home requery; LoadAsync covers it.
        shell.ShowPage(home);
        shell.SelectDestination("Home");

        // Only these six pages requery on selection. The registers load once in LoadAsync and
        // after their editors save, so selecting one of them shows the rows already held without a
        // fresh read.
        shell.Nav.SelectionChanged += index =>
        {
            // -1 is the collapsed rail and an out-of-range index is the nav control's own transient; a
            // row outside the map keeps the frame that is open rather than clearing it.
            if (index < 0 || index >= shell.Nav.Items.Count)
            {
                return;
            }

            // Rail text with no entry in the map leaves the open page as it is instead of clearing
            // the frame.
            if (!pages.TryGetValue(shell.Nav.Items[index].Text, out var page))
            {
                return;
            }

            shell.ShowPage(page);
            // Pages are matched by reference rather than by rail text, so renaming a rail row does
            // not stop its page from requerying.
            if (ReferenceEquals(page, home))
            {
                work.Track(home.RequeryAsync());
            }
            else if (ReferenceEquals(page, billing))
            {
                work.Track(billing.RequeryAsync());
            }
            else if (ReferenceEquals(page, dispatch))
            {
                work.Track(dispatch.RequeryAsync());
            }
            else if (ReferenceEquals(page, appointments))
            {
                work.Track(appointments.RequeryAsync());
            }
            else if (ReferenceEquals(page, yard))
            {
                work.Track(yard.RequeryAsync());
            }
            else if (ReferenceEquals(page, serviceArea))
            {
                work.Track(serviceArea.RequeryAsync());
            }
        };

        // The same dictionary is passed both as the constructor's page map and as Navigation, so
        // the two are one object and not copies.
        return new(shell, home, pages)
        {
            Navigation = pages,
            Places = places,
            Terminals = terminals,
            ShippingLines = shippingLines,
            Lanes = lanes,
            Rates = rates,
            Tariffs = tariffs,
            Quotes = quotes,
            Bookings = bookings,
            Containers = containers,
            Equipment = equipment,
            Cities = cities,
            ServiceArea = serviceArea,
            Zones = zones,
            Drivers = drivers,
            Dispatch = dispatch,
            Appointments = appointments,
            Yard = yard,
            Yards = yards,
            Organizations = organizations,
            Contacts = contacts,
            Billing = billing,
            Orders = orders,
            Work = work,
        };
    }

    /// <summary>
    /// Each entry becomes a StubPage showing this note under the destination's rail text.
    /// </summary>
    private static readonly (string Destination, string Note)[] NotBuilt =
    [
        ("Settings", "This module's own settings, contributed to the host's settings surface rather than drawn here. The ledger Billing posts to is the first of them; a host that mounts its surface puts it behind this row."),
    ];

    /// <summary>The note the shell document left when it was described, if any.</summary>
    public string? ShellNote { get; }

    /// <summary>The drayage shell as the host mounts it.</summary>
    public ModuleShell Shell => _app.Shell;

    /// <summary>The composition root behind the shell and the load entry point.</summary>
    public DrayageApp App => _app;

    /// <summary>
    /// The key a host registers this module under.
    /// </summary>
    public string Key => "drayage";

    /// <summary>The rail's word for this entry, as the host's command bar reads it.</summary>
    public string Label => "Drayage";

    /// <summary>
    /// The route mark, by its glyph name.
    /// </summary>
    public IconGlyph Glyph => ModuleShell.GlyphFor("alt_route");

    /// <summary>
    /// The startup load: every register requeried at once.
    /// </summary>
    /// <param name="ct">Ends the startup load early.</param>
    /// <returns>Completes when every register in the module has loaded.</returns>
    /// <exception cref="OperationCanceledException">The load was cancelled.</exception>
    public Task LoadAsync(CancellationToken ct = default) => Task.WhenAll(
        _app.Places.RequeryAsync(ct),
        _app.Terminals.RequeryAsync(ct),
        _app.ShippingLines.RequeryAsync(ct),
        _app.Lanes.RequeryAsync(ct),
        _app.Cities.RequeryAsync(ct),
        _app.Rates.RequeryAsync(ct),
        _app.Quotes.RequeryAsync(ct),
        _app.Bookings.RequeryAsync(ct),
        _app.Organizations.RequeryAsync(ct),
        _app.Contacts.RequeryAsync(ct),
        _app.Orders.RequeryAsync(ct),
        _app.Containers.RequeryAsync(ct),
        _app.Equipment.RequeryAsync(ct),
        _app.Zones.RequeryAsync(ct),
        _app.Drivers.RequeryAsync(ct),
        _app.Dispatch.RequeryAsync(ct),
        _app.Appointments.RequeryAsync(ct),
        _app.Yard.RequeryAsync(ct),
        _app.Home.RequeryAsync(ct));
}
