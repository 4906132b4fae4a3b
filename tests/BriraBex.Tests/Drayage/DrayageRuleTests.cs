/*
 * Exercises the drayage rules through DrayageDesk and the rule types directly: charge rating
 * against tariffs and rates, the container lifecycle's person and event moves, and return dates
 * from a line's free time at a terminal. The last test converts a quote to a booking after the
 * duplicate check has lost a race. It wraps the booking store so that one by-quote lookup misses a
 * booking that was already saved.
 */
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Storage;
using Microsoft.Extensions.DependencyInjection;
using static Ixrito.Drayage.Application.ContainerStatus;

namespace BriraBex.Tests.Drayage;

/// <summary>The rules the drayage jobs rest on: rating, the container lifecycle, return dates, booking a quote once.</summary>
public sealed class DrayageRuleTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task Rating_prices_from_the_customers_book_by_equipment_or_miles_and_says_why_a_line_is_unpriced()
    {
        var desk = await DrayageDesk.OpenAsync(mongo);
        // LaneAsync builds a 12-mile lane between two new terminals, and the per-mile rate below
        // prices off that distance.
        var lane = await desk.LaneAsync("SAV-1");
        var customer = await desk.OrganizationAsync("Acme Imports");
        // This is an income tariff of the customer's own, which R-SCALE joins, while R-MILE stays
        // on the standard income tariff.
        var book = (await desk.Get<TariffService>().SaveAsync(
            new TariffDraft(null, TariffDirection.Income, customer, "", null, null, ""), create: true)).Tariff;
        var rates = desk.Get<RateService>();
        await rates.SaveAsync(DrayageDesk.LineHaul("R-SCALE", lane,
            new RatePrice(PriceBasis.ContainerScale, Scale: [new("40HC", 400m)])) with { TariffId = book.Id }, create: true);
        await rates.SaveAsync(DrayageDesk.LineHaul("R-MILE", lane,
            new RatePrice(PriceBasis.PerMile, PerMile: 2.5m, Minimum: 50m)) with { ChargeCode = "DRY-200-FS" }, create: true);
        var rating = desk.Get<ChargeRating>();

        var rated = await rating.RateLinesAsync(lane.Code, customer,
            [new("box", "DRY-100-LH", 1, "40HC"), new("small", "DRY-100-LH", 1, "20GP"),
             new("fuel", "DRY-200-FS", 1, "40HC"), new("wait", "DRY-400-WT", 1, "40HC")]);

        Assert.Equal((400m, ChargeRating.RatedBy("R-SCALE")), (rated[0].Rate, rated[0].Provenance));
        // The customer's R-SCALE rate matches the charge but has no 20GP price, so the line is
        // refused with that rate named rather than priced.
        Assert.Equal("Rate R-SCALE has no price for 20GP.", rated[1].Refusal);
        Assert.Equal((50m, ChargeRating.RatedBy("R-MILE")), (rated[2].Rate, rated[2].Provenance)); // 12 miles × 2.50 is under the minimum
        // No rate carries DRY-400-WT, so the line is refused and its provenance starts with the
        // unrated prefix.
        Assert.StartsWith("No rate prices", rated[3].Refusal);
        Assert.StartsWith(ChargeRating.UnratedPrefix, rated[3].Provenance);
        Assert.Equal(ChargeRating.NoLane,
            Assert.Single(await rating.RateLinesAsync("NOPE", customer, [new("x", "DRY-100-LH", 1, "40HC")])).Provenance);
    }

    [Fact]
    public void A_person_holds_and_releases_a_container_but_only_events_move_it_along()
    {
        // A person may hold a container that is at the customer, and Apply returns the new status
        // together with the status it was held from.
        Assert.Null(Lifecycle.PersonRefusal("A container", AtCustomer, null, Held));
        Assert.Equal((Held, AtCustomer), Lifecycle.Apply(AtCustomer, Held));
        // A held container moves back only to the status it left, here AtCustomer, and releasing
        // it to Available is refused.
        Assert.Equal([AtCustomer], Lifecycle.PersonMoves(Held, AtCustomer));
        Assert.Null(Lifecycle.PersonRefusal("A container", Held, AtCustomer, AtCustomer));
        Assert.Equal("A container cannot move from Held to Available.", Lifecycle.PersonRefusal("A container", Held, AtCustomer, Available));
        // Only events can set the appointment status, so a person gets the SetByEvents reason
        // instead of the move message.
        Assert.Equal(Lifecycle.SetByEvents(ApptSet), Lifecycle.PersonRefusal("A container", Available, null, ApptSet));
        Assert.Equal("A container cannot move from Available to Out-gated.", Lifecycle.PersonRefusal("A container", Available, null, OutGated));

        // Events are checked too: Available to AtCustomer passes, while AtCustomer to OutGated is
        // refused, and so is a move out of Held.
        Assert.Null(Lifecycle.EventRefusal("MSCU1234567", Available, AtCustomer));
        Assert.NotNull(Lifecycle.EventRefusal("MSCU1234567", AtCustomer, OutGated));
        Assert.NotNull(Lifecycle.EventRefusal("MSCU1234567", Held, AtCustomer));
        // An empty-return trip that ends at a yard leaves the box EmptyReady, and with no end kind
        // given it counts as Returned.
        Assert.Equal(EmptyReady, Lifecycle.ByTrip(TripType.EmptyReturn, TripEndKind.Yard));
        Assert.Equal(Returned, Lifecycle.ByTrip(TripType.EmptyReturn));
    }

    [Fact]
    public void An_empty_out_past_its_free_time_is_past_return_by_but_a_box_still_at_the_customer_is_not()
    {
        var today = new DateOnly(2026, 3, 10);
        LineTerminal[] links = [new("LINE", "GCT", FreeTime: "5 free days")];
        var empty = DrayageJobTests.Box("MSCU1234567", EmptyReady) with
        {
            SteamshipLineOrganizationId = "LINE", TerminalId = "GCT", OutGatedOn = today.AddDays(-6),
        };

        // The box was out-gated on day 4 with five free days, so it is due on day 9, the day
        // before today, and is past return by.
        var late = ReturnDates.AsOf(empty, links, today);
        Assert.Equal((PastReturnBy, today.AddDays(-1)), (late.Status, late.ReturnBy));
        // A box still at the customer keeps its status. A ReturnBy already set to today is not
        // past. A terminal with no line link gives no free time, so the box is never late.
        Assert.Equal(AtCustomer, ReturnDates.AsOf(empty with { Status = AtCustomer }, links, today).Status);
        Assert.Equal(EmptyReady, ReturnDates.AsOf(empty with { ReturnBy = today }, links, today).Status);
        Assert.Equal(EmptyReady, ReturnDates.AsOf(empty with { TerminalId = "OTHER" }, links, today).Status);
    }

    [Fact]
    public async Task A_second_booking_of_one_quote_is_refused_by_the_store_and_reads_back_the_first()
    {
        // The wrapper is registered before the program's stores so TryAdd keeps it, and the test
        // holds a handle to steer it.
        RacingBookings? racing = null;
        var desk = await DrayageDesk.OpenAsync(mongo, (services, connection, database) =>
            services.AddSingleton<IBookingStore>(racing = new RacingBookings(new MongoBookingStore(connection, database))));
        var quotes = desk.Get<QuoteService>();
        var quote = (await quotes.SaveAsync(DrayageJobTests.Draft(await desk.OrganizationAsync("Acme"), null) with { ContainersExpected = 1 }, create: true)).Quote!;
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Sent);
        await quotes.TransitionAsync(quote.Ref, QuoteStatus.Accepted);
        // Another post booked the quote after this one read it as unbooked.
        await racing!.SaveAsync(new Booking("B-FIRST", "PO-7", quote.CustomerOrganizationId, FromQuoteRef: quote.Ref), create: true);
        // The service's next check for a booking of this quote will miss B-FIRST, as if it had
        // read before that save.
        racing.MissNextLookup = true;

        // Having missed the check, the conversion tries a second booking; the store refuses it and
        // the result reads back the first.
        var second = await desk.Get<BookingService>().ConvertAsync(quote.Ref);

        Assert.Equal("B-FIRST", second.Booking!.Ref);
        Assert.Single(await racing.ListAsync());
        Assert.Equal("B-FIRST", (await desk.Get<IQuoteStore>().GetAsync(quote.Ref))!.BookingRef);
        Assert.Equal(string.Format(BookingService.AlreadyBooked, "B-FIRST"), (await desk.Get<BookingService>().ConvertAsync(quote.Ref)).Refusal);
    }

    /// <summary>The booking store, whose next by-quote lookup can miss a booking saved since: a post that lost the race.</summary>
    private sealed class RacingBookings(IBookingStore store) : IBookingStore
    {
        public bool MissNextLookup { get; set; }

        public Task<Booking?> ByQuoteAsync(string quoteRef, CancellationToken ct = default)
        {
            // The flag is cleared before answering, so only the next lookup misses and later
            // lookups reach the store.
            var miss = MissNextLookup;
            MissNextLookup = false;
            return miss ? Task.FromResult<Booking?>(null) : store.ByQuoteAsync(quoteRef, ct);
        }

        public Task<Booking?> GetAsync(string reference, CancellationToken ct = default) => store.GetAsync(reference, ct);
        public Task<IReadOnlyList<Booking>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);
        public Task SaveAsync(Booking booking, bool create, CancellationToken ct = default) => store.SaveAsync(booking, create, ct);
        public Task DeleteAsync(string reference, CancellationToken ct = default) => store.DeleteAsync(reference, ct);
        public Task<string> NextReferenceAsync(CancellationToken ct = default) => store.NextReferenceAsync(ct);
    }
}
