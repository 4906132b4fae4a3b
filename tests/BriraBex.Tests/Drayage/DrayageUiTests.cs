/*
 * Drives the drayage UI off screen: each test runs its body on a dedicated host thread, seeds data
 * through a drayage desk opened on the shared Mongo fixture, then renders a UiScene and clicks or
 * calls page methods. Some tests build the program's own service composition instead of a desk,
 * and others construct a single page on its own. Where a FrameDispatcher is registered, the
 * module's load and the app's background work are awaited through DrainUntilAsync on that
 * dispatcher. The assertions then read page state such as the shell's current page, grid or list
 * items, a selection or a refusal.
 */
using BriraBex.Application;
using Ixrito;
using Ixrito.Accounting.Parties;
using Ixrito.Application;
using Ixrito.Drayage;
using Ixrito.Drayage.Application;
using Ixrito.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.Drayage;

/// <summary>The drayage hosted module as the program composes it, loaded and driven off screen.</summary>
public sealed class DrayageUiTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// The FrameDispatcher is captured from the service-registration callback. The test also
    /// requires exactly one hosted module, and that module must be the drayage one.
    /// </summary>
    [Fact]
    public void The_hosted_module_loads_and_its_containers_page_lists_the_stored_container() => HostThread.RunOnDedicatedThread(async () =>
    {
        // Stays null until OpenAsync runs the callback, which is why later uses carry the
        // null-forgiving operator.
        FrameDispatcher? frame = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, _, _) => frame = services.AddFrameDispatcher());
        await desk.Get<ContainerService>().SaveAsync(DrayageJobTests.Box("MSCU1234567"), create: true);
        var module = Assert.IsType<DrayageHostedModule>(Assert.Single(desk.Services.GetServices<IHostedModule>()));
        // The load is awaited through the captured dispatcher rather than on its own, so the pages
        // exist and are filled before the shell is laid out.
        await frame!.DrainUntilAsync(module.LoadAsync());

        var shell = module.Shell;
        // The shell's bounds must match the 1280 by 800 size passed to each render.
        shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = shell, Dispatcher = frame };
        SceneDriver.Render(scene, 1280, 800, passes: 4);
        // The navigation child clicked sits one position after the item's index: if "Containers"
        // is item 2, child 3 is clicked.
        SceneDriver.Click(scene, shell.Nav.Children[1 + shell.Nav.Items.FindIndex(i => i.Text == "Containers")]);
        SceneDriver.Render(scene, 1280, 800, passes: 4);

        // Compares instances, so the shell must show the app's own Containers page object rather
        // than a copy.
        Assert.Same(module.App.Containers, shell.CurrentPage);
        Assert.Equal("MSCU1234567", Assert.IsType<ContainerRow>(Assert.Single(module.App.Containers.Grid.Items)).Container.Num);
        // The body returns a value because RunOnDedicatedThread takes a delegate that produces a
        // result.
        return 0;
    });

    [Fact]
    public void A_city_added_under_service_area_is_listed_on_cities_without_a_restart() => HostThread.RunOnDedicatedThread(async () =>
    {
        // Reference data is loaded into the fixture's database first, so the USLAX anchor and its
        // surrounding cities can be resolved.
        await ReferenceLoader.Loader.LoadAsync(mongo.ConnectionString);
        FrameDispatcher? frame = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, _, _) => frame = services.AddFrameDispatcher());
        var area = desk.Get<ServiceAreaService>();
        // This resolves the cities within a radius of 60 around the USLAX anchor. Single throws
        // unless exactly one of them is named Riverside, so the fixture data has to hold that
        // city.
        var riverside = (await area.ResolveAsync(ServiceAreaService.RadiusRule((await area.AnchorsAsync()).Single(a => a.Id == "USLAX"), 60)))
            .Single(c => c.Name == "Riverside");
        var module = Assert.IsType<DrayageHostedModule>(Assert.Single(desk.Services.GetServices<IHostedModule>()));
        await frame!.DrainUntilAsync(module.LoadAsync());

        var panel = module.App.ServiceArea.Panel;
        // The panel is given Riverside as its selection before it acts on that selection.
        panel.ShowSelected(riverside);
        await frame!.DrainUntilAsync(panel.ActOnSelectedAsync());
        // Waits for the app's background work to settle, so the Cities list has been refreshed
        // without reloading the module.
        await frame!.DrainUntilAsync(module.App.Work.WhenIdleAsync());

        Assert.Equal("Riverside", Assert.IsType<CityView>(Assert.Single(module.App.Cities.View.List.Items)).City.Name);
        return 0;
    });

    [Fact]
    public void New_organization_in_the_programs_drayage_opens_the_accounting_organization_editor() => HostThread.RunOnDedicatedThread(async () =>
    {
        // Builds the options with an empty first argument, a fresh temporary data folder whose
        // name starts with "dray", and remote access turned off.
        var options = new DrayageAppOptions([], Directory.CreateTempSubdirectory("dray").FullName, AllowRemote: false);
        // The provider is disposed at the end of the test by await using, and
        // HomeForms.EnsureFolder is given the same data folder as the options.
        await using var provider = DrayageAppComposition.BuildServices(DrayageApps.User, options,
            new HomeShell(HomeForms.EnsureFolder(options.DataDir))).BuildServiceProvider();
        var module = provider.GetServices<IHostedModule>().OfType<DrayageHostedModule>().Single();

        module.App.Organizations.RequestCreate();
        // Here the dispatcher is resolved from the composed provider, since no desk callback
        // captured one.
        await provider.GetRequiredService<FrameDispatcher>().DrainUntilAsync(module.App.Work.WhenIdleAsync());

        // The shell's current page must be the accounting OrganizationEditor type, not a drayage
        // page.
        Assert.IsType<OrganizationEditor>(module.Shell.CurrentPage);
        return 0;
    });

    [Fact]
    public void A_refused_new_organization_is_drawn_while_no_row_is_selected() => HostThread.RunOnDedicatedThread(async () =>
    {
        // The module is built with DrayageUseCases.None and no dispatcher, so the app's work is
        // awaited directly.
        var module = new DrayageHostedModule(DrayageUseCases.None);
        var page = module.App.Organizations;
        page.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = page };

        page.RequestCreate();
        await module.App.Work.WhenIdleAsync();
        SceneDriver.Render(scene, 1280, 800, passes: 2);

        // After the refused request, no row is selected, and the refusal text must still appear
        // among the drawn texts.
        Assert.Null(page.Selected);
        Assert.Contains(NoPartyEditors.Refusal, Drawn(page));
        return 0;
    });

    /// <summary>
    /// Collects text depth-first, with each parent before its children. A hidden element
    /// contributes nothing for itself or its subtree, and a visible non-TextBlock contributes an
    /// empty string: a visible panel holding a TextBlock "A" yields "", "A".
    /// </summary>
    private static IEnumerable<string> Drawn(UiElement element) => element.IsVisible
        ? element.Children.SelectMany(Drawn).Prepend((element as TextBlock)?.Text ?? "")
        : [];

    [Fact]
    public void A_click_on_an_order_card_picks_it_on_the_dispatch_board() => HostThread.RunOnDedicatedThread(() =>
    {
        var trip = new Trip("T-1", "O-1", 1, TripType.PullFromTerminal, new(TripEndKind.Terminal, "GCT"), new(TripEndKind.Site, "Acme"));
        var page = new DispatchPage();
        // The board shows one row, for order O-1 with trip T-1 from terminal GCT to site Acme,
        // carrying one container.
        page.Show([new BoardRow(new Order("O-1", "B-1", ""), new TripRow(trip, "GCT", "Acme"), 1, null, ["MSCU1234567"], "Acme", null, false)], []);
        page.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = page };
        SceneDriver.Render(scene, 1280, 800, passes: 4);

        // The click lands at the board's horizontal middle, 20 units below its top edge, where the
        // single card is expected to be drawn.
        SceneDriver.Click(scene, page.Board.Bounds.MidX, page.Board.Bounds.Top + 20);

        // The null-conditional operator makes a missing pick fail the equality check instead of
        // throwing.
        Assert.Equal("T-1", page.Pick?.Trip.Ref);
        return Task.FromResult(0);
    });

    [Fact]
    public void A_quote_booked_from_its_editor_is_listed_on_bookings_once_the_editor_closes() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, _, _) => frame = services.AddFrameDispatcher());
        var quotes = desk.Get<QuoteService>();
        // The draft quote is saved for the "Acme Imports" organization, then moved to Sent and
        // then to Accepted, so it can be converted from the editor.
        var quote = (await quotes.SaveAsync(DrayageJobTests.Draft(await desk.OrganizationAsync("Acme Imports"), null), create: true)).Quote!;
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Sent);
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Accepted);
        var module = Assert.IsType<DrayageHostedModule>(Assert.Single(desk.Services.GetServices<IHostedModule>()));
        await frame!.DrainUntilAsync(module.LoadAsync());

        module.App.Quotes.RequestEditor((await quotes.ListAsync()).Single().Quote);
        // Checked before any work is drained, so RequestEditor must switch the shell to the editor
        // at once.
        var editor = Assert.IsType<QuoteEditorPage>(module.Shell.CurrentPage);
        await frame!.DrainUntilAsync(module.App.Work.WhenIdleAsync());
        // The target status is passed by its enum name, "Converted".
        await frame!.DrainUntilAsync(editor.MoveAsync(nameof(QuoteStatus.Converted)));
        var shell = module.Shell;
        shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = shell, Dispatcher = frame };
        SceneDriver.Render(scene, 1280, 800, passes: 4);
        // The back button is looked up inside the form frame's "header" component. Clicking it
        // closes the editor.
        SceneDriver.Click(scene, editor.Form.Frame.Frame.Component("header")!.Component!.Find<Button>("backButton"));
        await frame!.DrainUntilAsync(module.App.Work.WhenIdleAsync());

        // Only after the editor closes and the work settles must Bookings list exactly one entry.
        Assert.Single(module.App.Bookings.View.List.Items);
        return 0;
    });

    [Fact]
    public void Equipments_chassis_filter_lists_the_units_of_every_chassis_kind() => HostThread.RunOnDedicatedThread(async () =>
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var equipment = desk.Get<EquipmentService>();
        // This stores one chassis unit and one genset, so the Chassis filter has something to
        // exclude.
        await equipment.SaveAsync(new EquipmentUnit("DCLI400123", "40ft chassis", "DCLI"), create: true);
        await equipment.SaveAsync(new EquipmentUnit("GENU100001", "Genset", "Owned"), create: true);
        var page = new EquipmentPage(equipment);
        await page.RequeryAsync();

        // The segment is picked by its index in the strip's items. The assertion follows with no
        // await, so the grid must filter as soon as the selected index changes.
        page.View.Strip.Segments.SelectedIndex = page.View.Strip.Segments.Items.IndexOf("Chassis");

        Assert.Equal("DCLI400123", Assert.IsType<EquipmentRow>(Assert.Single(page.Grid.Items)).Unit.Num);
        return 0;
    });

    [Fact]
    public void Duplicate_last_line_adds_a_copy_beside_the_quotes_last_container_line() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, _, _) => frame = services.AddFrameDispatcher());
        var quotes = desk.Get<QuoteService>();
        var quote = (await quotes.SaveAsync(DrayageJobTests.Draft(await desk.OrganizationAsync("Acme"), null), create: true)).Quote!;
        // The quote gets one container line: size 40HC with a quantity of 3.
        await quotes.SaveContainersAsync(quote.Ref, [("40HC", 3, "")]);
        var editor = new QuoteEditorPage(quotes, quote) { Ui = frame! };
        await frame!.DrainUntilAsync(editor.LoadAsync());

        editor.DuplicateLastLine();

        // The copy keeps the size but takes a quantity of "1" rather than 3, and it follows the
        // original line. The cells are compared as strings.
        Assert.Equal([("40HC", "3"), ("40HC", "1")], editor.Containers.Values.Select(r => (r["size"], r["qty"])));
        return 0;
    });

    [Fact]
    public void A_trip_raised_by_a_refused_order_save_is_not_raised_again_by_the_next_save() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, _, _) => frame = services.AddFrameDispatcher());
        var bookings = desk.Get<BookingService>();
        var booking = (await bookings.SaveAsync(new Booking("", "PO-9", await desk.OrganizationAsync("Acme Imports")), create: true)).Booking!;
        await bookings.SaveContainersAsync(booking.Ref, [("", "40HC", "MSCU1234567")]);
        var orders = desk.Get<OrderService>();
        // The order is raised against the booking's first container line.
        var order = (await orders.RaiseAsync(new Order("", booking.Ref, "", ContainerLineId: (await bookings.ContainersAsync(booking.Ref))[0].Id))).Order;
        // The editor opens on its Trips tab, with the frame as its Ui and bounds matching the
        // render size.
        var editor = new OrderEditorPage(orders, order, trips: desk.Get<TripService>()) { Ui = frame!, OpenOn = "Trips", Bounds = SKRect.Create(0, 0, 1280, 800) };
        var scene = new UiScene { Root = editor, Dispatcher = frame };
        await frame!.DrainUntilAsync(editor.LoadAsync());
        SceneDriver.Render(scene, 1280, 800, passes: 4);
        // Opens the trip dialog for the given row, fills in type, ends and date, renders so the
        // dialog is laid out, and then clicks its Save button.
        void Trip(int row, string? date)
        {
            editor.Trips.OpenDialog(row);
            foreach (var (key, value) in new[] { ("type", "Pull from terminal"), ("from", "terminal:GCT"), ("to", "yard:Y-1"), ("window.date", date) })
                editor.Trips.DialogForm!.SetValue(key, value);
            SceneDriver.Render(scene, 1280, 800, passes: 4);
            SceneDriver.Click(scene, editor.Trips.OpenDialogView!.Buttons.Single(b => b.Text == "Save"));
        }

        Trip(-1, "2026-03-10");
        // The second trip has no date, so the next order save is refused.
        Trip(-1, null);
        await frame.DrainUntilAsync(editor.SaveAsync());
        // The refusal must be TripService.Incomplete.
        Assert.Equal(TripService.Incomplete, editor.Refusal);
        // Row 1 is reopened and given a date, so the next save can pass.
        Trip(1, "2026-03-11");
        await frame.DrainUntilAsync(editor.SaveAsync());

        Assert.Null(editor.Refusal);
        // Exactly two trips must be stored. The trip written during the refused save is not added
        // a second time.
        Assert.Equal(2, (await orders.TripsAsync(order.Ref)).Count);
        return 0;
    });

    [Fact]
    public void A_drivers_new_person_dialog_gives_its_name_box_a_line_to_type_in() => HostThread.RunOnDedicatedThread(async () =>
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        // A null second argument opens the editor for a new driver.
        var page = new DriverEditorPage(desk.Get<DriverService>(), null) { Bounds = SKRect.Create(0, 0, 1280, 800) };
        var scene = new UiScene { Root = page };
        SceneDriver.Render(scene, 1280, 800);
        // Clicking the Organization field opens a single popup, which holds the "New person…"
        // button.
        SceneDriver.Click(scene, page.Organization);
        SceneDriver.Render(scene, 1280, 800);
        // Yields an element and then all its descendants, depth-first.
        static IEnumerable<UiElement> All(UiElement e) => e.Children.SelectMany(All).Prepend(e);
        SceneDriver.Click(scene, All(Assert.Single(scene.OpenPopups)).OfType<Button>().Single(b => b.Text == "New person…"));
        SceneDriver.Render(scene, 1280, 800, passes: 4);

        // The dialog's content must be a TextBox that was laid out with a positive height.
        Assert.True(Assert.IsType<TextBox>(page.NewOrganizationDialog!.Content).Bounds.Height > 0);
        return 0;
    });
}
