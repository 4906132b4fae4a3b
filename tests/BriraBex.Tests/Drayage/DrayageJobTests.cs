/*
 * Checks the drayage workflow from containers and equipment through quotes, bookings, orders,
 * trips and dispatch to yards, lanes, tariffs, rates, zones, the map and accounting. Each test
 * opens a DrayageDesk over the MongoDB fixture and resolves the services it needs from the desk.
 * The Box and Draft helpers build records with only the fields a test varies. Most tests assert a
 * named refusal constant or message first, then the stored result of the accepted path.
 */
using Ixrito.Accounting.Application.Parties;
using Ixrito.Application;
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Storage;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BriraBex.Tests.Drayage;

/// <summary>One test a drayage job, through the services as the program composes them over MongoDB.</summary>
public sealed class DrayageJobTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Builds an Available 40HC container with the given number and empty, null or zero values
    /// elsewhere. Tests override fields with `with`.
    /// </summary>
    internal static Container Box(string num, ContainerStatus status = ContainerStatus.Available) =>
        new(num, "40HC", "", "MBL1", "", "", null, 0m, "", "", status, null, null, null, null);

    /// <summary>
    /// A draft quote with an empty reference and an optional lane code. Tests read the reference
    /// back from the saved quote.
    /// </summary>
    internal static Quote Draft(string customer, string? lane) =>
        new("", "PO-7", QuoteKind.Quote, customer, null, lane, "40HC", 0, QuoteStatus.Draft, null, null, null);

    [Fact]
    public async Task A_container_is_saved_under_its_number_and_a_taken_number_is_refused()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var containers = desk.Get<ContainerService>();

        var saved = await containers.SaveAsync(Box("mscu 123456-7") with { LastFreeDay = containers.Today.AddDays(2) }, create: true);
        // The number is normalised: "mscu 123456-7" is upper-cased with the space and dash
        // removed, giving "MSCU1234567".
        Assert.Equal("MSCU1234567", saved.Container!.Num);
        // A second container whose number normalises to the same value is refused as taken.
        Assert.Equal(ContainerService.NumTaken, (await containers.SaveAsync(Box("MSCU1234567"), create: true)).Refusal);
        // Stripping " - " leaves nothing, so it is refused as missing rather than taken.
        Assert.Equal(ContainerService.NumRequired, (await containers.SaveAsync(Box(" - "), create: true)).Refusal);
        // LastFreeDay set to Today plus 2 is listed as 2 days to last free day.
        Assert.Equal(2, Assert.Single(await containers.ListAsync()).LfdDays);
    }

    [Fact]
    public async Task A_container_takes_a_chassis_of_any_chassis_kind_from_equipment_but_not_a_genset()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var equipment = desk.Get<EquipmentService>();
        await equipment.SaveAsync(new EquipmentUnit("DCLI400123", "40ft chassis", "DCLI"), create: true);
        await equipment.SaveAsync(new EquipmentUnit("GENU100001", "Genset", "Owned"), create: true);
        var containers = desk.Get<ContainerService>();

        // Any equipment unit whose kind is a chassis is accepted. "40ft chassis" passes.
        Assert.Null((await containers.SaveAsync(Box("MSCU1234567") with { Chassis = "DCLI400123" }, create: true)).Refusal);
        // A unit of kind "Genset" is refused by name through NotAChassis.
        Assert.Equal(ContainerService.NotAChassis("GENU100001"),
            (await containers.SaveAsync(Box("MSCU7654321") with { Chassis = "GENU100001" }, create: true)).Refusal);
    }

    [Fact]
    public async Task A_unit_past_its_return_date_moved_back_on_hire_stays_on_hire()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var equipment = desk.Get<EquipmentService>();
        await equipment.SaveAsync(new EquipmentUnit("DCLI400123", "40ft chassis", "DCLI", EquipmentStatus.OnHire,
            ReturnBy: equipment.Today.AddDays(-1)), create: true);

        // Moving a unit to the status it already has is not refused, even though its return date
        // has passed.
        Assert.Null((await equipment.TransitionAsync("DCLI400123", EquipmentStatus.OnHire)).Refusal);
        Assert.Equal(EquipmentStatus.OnHire, Assert.Single(await equipment.ListAsync()).Unit.Status);
    }

    [Fact]
    public async Task A_quote_on_a_known_lane_is_saved_and_its_charge_is_rated_from_the_rate_book()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var lane = await desk.LaneAsync("SAV-1");
        var customer = await desk.OrganizationAsync("Acme Imports");
        var lineHaul = (await desk.Get<IChargeCodeDirectory>().LiveAsync()).Single(c => c.Code == "DRY-100-LH");
        await desk.Get<RateService>().SaveAsync(DrayageDesk.LineHaul("R-1", lane, new RatePrice(PriceBasis.Flat, 450m)), create: true);
        var quotes = desk.Get<QuoteService>();

        // An unknown lane code is refused before anything is stored.
        Assert.Equal(QuoteService.LaneUnknown, (await quotes.SaveAsync(Draft(customer, "NOPE"), create: true)).Refusal);
        var quote = (await quotes.SaveAsync(Draft(customer, lane.Code), create: true)).Quote!;
        // The charge line carries quantity 2 and a zero rate, leaving the price to the rating
        // step.
        Assert.Null(await quotes.SaveChargesAsync(quote.Ref, [new(null!, lineHaul.Id, "Line haul", 2, "move", 0m)]));
        var (ratings, refusal) = await desk.Get<ChargeRating>().RateQuoteAsync(quote.Ref);

        Assert.Null(refusal);
        Assert.Null(Assert.Single(ratings).Refusal);
        var row = Assert.Single(await quotes.ListAsync());
        // Rating prices the line from rate R-1 (flat 450). With quantity 2 the quote value becomes
        // 2 × 450 = 900.
        Assert.Equal((900m, "Acme Imports", "SAV-1"), (row.Value, row.Customer!.Name, row.Lane!.Code));
    }

    [Fact]
    public async Task An_accepted_quote_is_booked_with_its_containers_and_the_booking_raises_an_order_with_a_trip()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var (quotes, bookings) = (desk.Get<QuoteService>(), desk.Get<BookingService>());
        var quote = (await quotes.SaveAsync(Draft(await desk.OrganizationAsync("Acme Imports"), null), create: true)).Quote!;
        Assert.Null(await quotes.SaveContainersAsync(quote.Ref, [("20GP", 1, ""), ("40HC", 1, "")]));

        // A draft quote cannot be converted. It must go Sent and then Accepted first.
        Assert.Equal(BookingService.OnlyAccepted, (await bookings.ConvertAsync(quote.Ref)).Refusal);
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Sent);
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Accepted);
        var booking = (await bookings.ConvertAsync(quote.Ref)).Booking!;
        var lines = await bookings.ContainersAsync(booking.Ref);
        Assert.Equal(["20GP", "40HC"], lines.Select(l => l.Size));
        var converted = (await desk.Get<IQuoteStore>().GetAsync(quote.Ref))!;
        // Conversion marks the quote Converted and links it to the new booking.
        Assert.Equal((QuoteStatus.Converted, booking.Ref), (converted.Status, converted.BookingRef));

        var orders = desk.Get<OrderService>();
        // Both booking lines still lack container numbers, so raising an order is refused with a
        // count of 2.
        Assert.Equal(OrderService.NumbersMissing(2), (await orders.RaiseAsync(new Order("", booking.Ref, "", ContainerLineId: lines[0].Id))).Refusal);
        // Numbers are given by line index, so the first line gets MSCU1234560.
        Assert.Null(await bookings.SaveContainersAsync(booking.Ref, [.. lines.Select((l, i) => (l.Id, l.Size, $"MSCU123456{i}"))]));
        var order = (await orders.RaiseAsync(new Order("", booking.Ref, "", ContainerLineId: lines[0].Id))).Order;
        var trips = desk.Get<TripService>();
        // A trip with no ends and no date is refused as incomplete.
        Assert.Equal(TripService.Incomplete, (await trips.RaiseAsync(order.Ref, new TripDraft(TripType.PullFromTerminal, null, null, null))).Refusal);
        await trips.RaiseAsync(order.Ref, new TripDraft(TripType.PullFromTerminal,
            new TripEnd(TripEndKind.Terminal, "GCT"), new TripEnd(TripEndKind.Site, "Acme"), DateOnly.FromDateTime(DateTime.Today)));

        var listed = Assert.Single(await orders.ListAsync());
        // The listed order takes its customer from the quote and shows one trip and the first
        // line's container number.
        Assert.Equal((quote.CustomerOrganizationId, 1, "MSCU1234560"), (listed.Order.CustomerOrganizationId, listed.TripCount, listed.Numbers.Single()));
    }

    [Fact]
    public async Task A_removed_container_line_a_charge_still_names_is_not_handed_to_a_new_line()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var bookings = desk.Get<BookingService>();
        var booking = (await bookings.SaveAsync(new Booking("", "PO-9", await desk.OrganizationAsync("Acme Imports")), create: true)).Booking!;
        await bookings.SaveContainersAsync(booking.Ref, [("", "40HC", ""), ("", "20GP", "")]);
        var lines = await bookings.ContainersAsync(booking.Ref);
        var storage = (await desk.Get<IChargeCodeDirectory>().LiveAsync()).Single(c => c.Code == "DRY-500-ST");
        // The per-container storage charge names the second line's id.
        Assert.Null(await bookings.SaveChargesAsync(booking.Ref,
            [new(null!, storage.Id, "Storage", 1, "day", 40m, Scope: ChargeScope.PerContainer, ContainerLineId: lines[1].Id)]));

        // The first save drops the second line. The next save adds a new line, which must not
        // reuse the id the charge still refers to.
        await bookings.SaveContainersAsync(booking.Ref, [(lines[0].Id, "40HC", "")]);
        await bookings.SaveContainersAsync(booking.Ref, [(lines[0].Id, "40HC", ""), ("", "45HC", "")]);

        Assert.DoesNotContain(lines[1].Id, (await bookings.ContainersAsync(booking.Ref)).Select(l => l.Id));
    }

    [Fact]
    public async Task A_trip_taken_and_completed_moves_its_container_into_the_yard_and_a_held_container_stops_it()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var bookings = desk.Get<BookingService>();
        var booking = (await bookings.SaveAsync(new Booking("", "PO-9", await desk.OrganizationAsync("Acme Imports")), create: true)).Booking!;
        await bookings.SaveContainersAsync(booking.Ref, [("", "40HC", "MSCU1234567")]);
        await desk.Get<ContainerService>().SaveAsync(Box("MSCU1234567"), create: true);
        var (orders, dispatch) = (desk.Get<OrderService>(), desk.Get<DispatchService>());
        var order = (await orders.RaiseAsync(new Order("", booking.Ref, "", ContainerLineId: (await bookings.ContainersAsync(booking.Ref))[0].Id))).Order;
        // Block A holds 2 positions. The trip ends at this yard, so completing it places the
        // container there.
        var yard = (await desk.Get<YardService>().SaveAsync(new Yard("", "North yard", "USSAV", [new(YardBlock.A, 2)]), create: true)).Yard!;
        var trip = (await desk.Get<TripService>().RaiseAsync(order.Ref, new TripDraft(TripType.PullFromTerminal,
            new TripEnd(TripEndKind.Terminal, "GCT"), new TripEnd(TripEndKind.Yard, yard.Id), dispatch.Today))).Trip;
        var driver = (await desk.Get<DriverService>().SaveAsync(new DriverDraft("", "Dee Trucking", "Dee", "Driver"))).Driver!;

        Assert.Equal(ContainerStatus.Held, (await orders.TransitionAsync(order.Ref, ContainerStatus.Held)).Container!.Status);
        // While the container is Held, a driver cannot take the trip.
        Assert.Equal(DispatchService.HeldRefusal, (await dispatch.TakeAsync(trip.Ref, driver.OrganizationId)).Refusal);
        Assert.Equal(ContainerStatus.Available, (await orders.TransitionAsync(order.Ref, ContainerStatus.Available)).Container!.Status);
        // Completing a trip that no driver has taken is refused.
        Assert.Equal(DispatchService.NoDriverToComplete, (await dispatch.CompleteAsync(trip.Ref)).Refusal);
        Assert.Null((await dispatch.TakeAsync(trip.Ref, driver.OrganizationId)).Refusal);
        var done = await dispatch.CompleteAsync(trip.Ref);

        // Completion marks the trip Completed and reports the moved container as OutGated.
        Assert.Equal((TripStatus.Completed, ContainerStatus.OutGated), (done.Trip.Status, Assert.Single(done.Moved).Status));
        // A completed trip cannot be completed again.
        Assert.Equal(DispatchService.NotPending, (await dispatch.CompleteAsync(trip.Ref)).Refusal);
        var tile = (await desk.Get<YardService>().BoardAsync(yard.Id)).Blocks.Single(b => b.Block == YardBlock.A).Tiles[0];
        // The first tile of block A, A-01, now holds the container.
        Assert.Equal(("A-01", "MSCU1234567"), (tile.Position, tile.Unit));
    }

    [Fact]
    public async Task A_yard_is_kept_at_a_place_in_the_list_and_a_block_holding_a_unit_cannot_shrink_under_it()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var yards = desk.Get<YardService>();

        // A LOCODE missing from the place list is refused.
        Assert.Equal(YardService.PlaceNotInList, (await yards.SaveAsync(new Yard("", "Nowhere", "XXZZZ", [new(YardBlock.A, 2)]), create: true)).Error);
        // A lower-case LOCODE is accepted. Blocks C with 1 position and A with 2 give 3 positions
        // in all.
        var yard = (await yards.SaveAsync(new Yard("", "North yard", "ussav", [new(YardBlock.C, 1), new(YardBlock.A, 2)]), create: true)).Yard!;
        await desk.Get<IYardPositionStore>().SaveAsync(new YardPosition(yard.Id, "A-02", "MSCU1234567", YardUnitKind.Container, DateTimeOffset.UtcNow));

        // Block A has a unit at A-02, so shrinking it to 1 position is refused, with the block,
        // the new size and the count of units in the way.
        Assert.Equal(YardService.BlockHoldsUnits(YardBlock.A, 1, 1), (await yards.SaveAsync(yard with { Blocks = [new(YardBlock.A, 1)] }, create: false)).Error);
        // A yard with one occupied position cannot be deleted.
        Assert.Equal(YardService.YardOccupied(1), await yards.DeleteAsync(yard.Id));
        var row = Assert.Single(await yards.ListAsync());
        // The place is shown by name, with 3 positions and 1 occupied.
        Assert.Equal(("Savannah", 3, 1), (row.Place, row.Positions, row.Occupied));
    }

    [Fact]
    public async Task A_lane_is_one_code_and_one_route_and_either_taken_is_refused()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var lane = await desk.LaneAsync("SAV-1");
        var lanes = desk.Get<LaneService>();

        // The same code is refused even though the name differs.
        Assert.Equal(LaneService.CodeTaken, (await lanes.SaveAsync(lane with { Name = "Again" }, create: true)).Refusal);
        // A new code over the same route is refused too, and the message names the lane that
        // already runs that route.
        Assert.StartsWith("SAV-1 · SAV-1 already runs SAV-1 origin → SAV-1 destination.",
            (await lanes.SaveAsync(lane with { Code = "SAV-2" }, create: true)).Refusal);
        Assert.Equal(("SAV-1", "USSAV"), (Assert.Single(await lanes.ListAsync()).Lane.Code, lane.PortLocode));
    }

    [Fact]
    public async Task A_customer_tariff_is_numbered_after_the_standard_books_and_carries_its_rates()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var (tariffs, rates) = (desk.Get<TariffService>(), desk.Get<RateService>());
        var tariff = (await tariffs.SaveAsync(new TariffDraft(null, TariffDirection.Income,
            await desk.OrganizationAsync("Acme Imports"), "", null, null, "Acme book"), create: true)).Tariff;
        var rate = DrayageDesk.LineHaul("R-1", await desk.LaneAsync("SAV-1"), new RatePrice(PriceBasis.Flat, 300m)) with { TariffId = tariff.Id };

        // The new customer tariff gets its own id alongside T-0001 and T-0002. Ids are sorted so
        // the order they were stored in does not matter.
        Assert.Equal(["T-0001", "T-0002", tariff.Id], (await tariffs.ListAsync()).Select(t => t.Tariff.Id).Order());
        Assert.Null((await rates.SaveAsync(rate, create: true)).Refusal);
        // A second rate pricing the same thing under a new id is refused, and the message names
        // R-1.
        Assert.StartsWith("R-1 already prices", (await rates.SaveAsync(rate with { Id = "R-2" }, create: true)).Refusal);
        // A flat price with no amount is refused.
        Assert.Equal(RateService.FlatNeedsPrice, (await rates.SaveAsync(rate with { Id = "R-3", ChargeCode = "DRY-200-FS", Price = new(PriceBasis.Flat) }, create: true)).Refusal);
        // A tariff that still carries one rate cannot be deleted.
        Assert.Equal(TariffService.RatesOnIt(1), await tariffs.DeleteAsync(tariff.Id));
    }

    [Fact]
    public async Task Editing_a_rate_that_is_not_on_file_fails_and_stores_nothing()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var rate = DrayageDesk.LineHaul("R-9", await desk.LaneAsync("SAV-1"), new RatePrice(PriceBasis.Flat, 300m));
        // Saving with create false for an id not on file throws a ValidationException. The next
        // assertion checks that no R-9 row was written.
        await Assert.ThrowsAsync<System.ComponentModel.DataAnnotations.ValidationException>(
            () => desk.Get<RateService>().SaveAsync(rate, create: false));
        Assert.DoesNotContain(await desk.Get<IRateStore>().ListAsync(), r => r.Id == "R-9");
    }

    [Fact]
    public async Task A_customer_tariff_saved_without_a_market_or_a_note_stores_both_empty()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var saved = await desk.Get<TariffService>().SaveAsync(new TariffDraft(null, TariffDirection.Income,
            await desk.OrganizationAsync("Acme Imports"), null, null, null, null), create: true);

        // Null market and note values are stored as empty strings.
        Assert.Equal(("", ""), (saved.Tariff.Market, saved.Tariff.Note));
    }

    [Fact]
    public async Task The_boot_seeds_the_starter_ports_and_fills_a_catalogue_terminal_from_the_catalogue()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var catalogueId = Guid.NewGuid().ToString("N");
        // The terminal is added with only its catalogue identity. Coordinates are filled in when
        // boot runs.
        var terminal = Assert.Single(await desk.Get<TerminalService>().AddFromCatalogueAsync(
            [new CatalogueTerminal(catalogueId, "USSAV", "GCT", "Garden City", "GPA")]));
        // Inserts the matching catalogue row, with coordinates, into the reference database's
        // terminal collection under the same id.
        await new MongoClient(mongo.ConnectionString).GetDatabase(DocumentDatabaseName.ResolveReference())
            .GetCollection<BsonDocument>("geography_smdg_terminal").InsertOneAsync(new BsonDocument
            {
                ["_id"] = catalogueId, ["locode"] = "USSAV", ["code"] = "GCT", ["terminal_facility_name"] = "Garden City",
                ["terminal_company_name"] = "GPA", ["latitude"] = 32.13, ["longitude"] = -81.14,
            });

        // Only DrayageBoot runs again, so the fill comes from the drayage boot step alone.
        await ModuleBoot.RunAsync(desk.Services.GetServices<IModuleBoot>().OfType<DrayageBoot>(), null);

        var places = await desk.Get<PlaceService>().ListAsync();
        // The boot seeds 10 starter places, and USSAV among them is a seaport.
        Assert.Equal(10, places.Count);
        Assert.Equal(PlaceKind.Seaport, places.Single(p => p.Locode == "USSAV").Kind);
        var filled = (await desk.Get<ITerminalStore>().ListAsync()).Single(t => t.Id == terminal.Id);
        Assert.Equal((32.13, -81.14), (filled.Latitude, filled.Longitude));
    }

    [Fact]
    public async Task A_radius_rule_of_60_miles_around_USLAX_reaches_the_loaded_cities_inside_it_and_not_those_outside()
    {
        // Reference data must be loaded first, so the service area can find the port anchors and
        // cities.
        await ReferenceLoader.Loader.LoadAsync(mongo.ConnectionString);
        var area = (await DrayageDesk.OpenAsync(mongo)).Get<ServiceAreaService>();
        var port = (await area.AnchorsAsync()).Single(a => a.Id == "USLAX");

        // A null result means the 60-mile radius rule was accepted.
        Assert.Null(await area.AddAsync(ServiceAreaService.RadiusRule(port, 60)));

        var inside = (await area.ListAsync()).Cities.Select(m => m.City.Name).ToList();
        // Exactly 10 loaded cities fall within the radius.
        Assert.Equal(10, inside.Count);
        Assert.Contains("Riverside", inside);
        Assert.DoesNotContain("San Diego", inside);
        Assert.DoesNotContain("Bakersfield", inside);
    }

    [Fact]
    public async Task Zones_list_the_fallback_last_and_a_zone_keeps_its_postal_codes()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var zones = desk.Get<ZoneService>();
        // A fresh desk lists only the fallback zone.
        Assert.Equal(ZoneService.FallbackId, Assert.Single((await zones.ListAsync()).Rows).Zone.Id);

        // The fallback zone cannot take postal codes.
        Assert.Equal(ZoneService.FallbackIsFloor, (await zones.SaveEditAsync(ZoneService.Fallback, false, ["31401"], zones.Today, null)).Refused);
        var metro = new Zone("", "Savannah metro", Basis: "Port-adjacent ZIPs");
        // A four-digit code is refused and named in the refusal.
        Assert.Equal(ZoneService.NotAPostalCode("3140"), (await zones.SaveEditAsync(metro, true, ["31401", "3140"], zones.Today, null)).Refused);
        // A leading space is trimmed and the repeated 31401 is dropped, leaving 31401 and 31402.
        var saved = (await zones.SaveEditAsync(metro, true, ["31401", " 31402", "31401"], zones.Today, null)).Saved!;

        var listing = await zones.ListAsync();
        // The new zone lists before the fallback.
        Assert.Equal([saved.Id, ZoneService.FallbackId], listing.Rows.Select(r => r.Zone.Id));
        Assert.Equal(["31401", "31402"], listing.Rows[0].Codes.Select(c => c.PostalCode));
    }

    [Fact]
    public async Task The_map_reads_county_rows_by_their_tile_keys_and_keeps_those_inside_the_view()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var view = new GeoBounds(-81.3, 31.95, -81.0, 32.15);
        // Builds a county row whose tile keys at level 9 cover the whole view, so the tile-key
        // lookup finds both rows and only the bounding box can tell them apart.
        BsonDocument County(string id, double west, double east) => new()
        {
            ["_id"] = id, ["name"] = id, ["bbox"] = new BsonArray { west, 31.9, east, 32.2 },
            ["geometry"] = new BsonDocument { ["type"] = "Point", ["coordinates"] = new BsonArray { west, 32.0 } },
            [TileKey.Field(9)] = new BsonArray(TileKey.Covering(view, 9)),
        };
        await new MongoClient(mongo.ConnectionString).GetDatabase(DocumentDatabaseName.ResolveReferenceMaster())
            .GetCollection<BsonDocument>(MapService.CountyCollection)
            .InsertManyAsync([County("Chatham", -81.4, -80.9), County("Offshore", -80.9, -80.8)]);

        var counties = await desk.Get<MapService>().CountiesAsync(view, 10);

        Assert.Equal("Chatham", Assert.Single(counties).Name);
    }

    [Fact]
    public async Task Accounting_holds_the_drayage_parties_and_codes_and_raises_the_invoice_for_picked_charges()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        var customer = (await desk.Get<OrganizationService>().SaveAsync(new Organization("", "Acme Imports", PartyStatus.Active)
        {
            Roles = [new PartyRole(PartyRoleKind.Customer, true, PartyStatus.Active, "Net 30", new Address(), 0m)],
        })).Id;
        // The party's Customer role is reported by the organization directory as
        // OrganizationRole.Customer.
        Assert.Equal([OrganizationRole.Customer], (await desk.Get<IOrganizationDirectory>().ByIdAsync(customer)).Roles);
        var code = (await desk.Get<IChargeCodeDirectory>().LiveAsync()).Single(c => c.Code == "DRY-500-ST");
        var quote = (await desk.Get<QuoteService>().SaveAsync(Draft(customer, null), create: true)).Quote!;
        await desk.Get<QuoteService>().SaveChargesAsync(quote.Ref, [new(null!, code.Id, "Storage", 3, "day", 40m)]);
        var billing = desk.Get<BillingService>();
        var charge = Assert.Single(await billing.ListAsync()).Charge;

        // Raising the invoice for the picked charge prices 3 days at 40, a net of 120.
        var raised = await billing.RaiseAsync([charge.Id]);

        Assert.Null(raised.Refusal);
        Assert.Equal((1, 120m), (raised.Count, raised.Net));
        // A charge already invoiced is no longer pending and cannot be raised again.
        Assert.Equal(BillingService.NotPending, (await billing.RaiseAsync([charge.Id])).Refusal);
    }
}
