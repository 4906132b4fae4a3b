using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application;

namespace Ixrito.Drayage.Storage;

/// The Drayage module's boot hook: indexes its collections on the host's
/// ordered start-up and seeds the default zones and rates as one reported,
/// idempotent step.
public sealed class DrayageBoot : IModuleBoot {
    private readonly string _connectionString;
    private readonly string? _database;
    private readonly IStarterPlaceWriter? _places;
    private readonly Func<CancellationToken, Task<int>>? _fallback;
    private readonly Ixrito.Drayage.Application.ITariffStore? _tariffs;
    private readonly Ixrito.Drayage.Application.ITerminalStore? _terminals;
    private readonly Ixrito.Drayage.Application.ITerminalCatalogue? _catalogue;

    /// <summary>
    /// The database name is passed unchanged to every store this boot creates.
    /// </summary>
    public DrayageBoot(string connectionString, string? database = null) {
        _connectionString = connectionString;
        _database = database;
    }

    /// <summary>Seam: the starter places writer and the legacy zone
    /// fallback. Production uses the options form; tests inject a store and
    /// a fallback stub.</summary>
    internal DrayageBoot(
        IStarterPlaceWriter places,
        Func<CancellationToken, Task<int>>? fallback = null,
        string connectionString = "mongodb://unused",
        string? database = null,
        Ixrito.Drayage.Application.ITariffStore? tariffs = null,
        Ixrito.Drayage.Application.ITerminalStore? terminals = null,
        Ixrito.Drayage.Application.ITerminalCatalogue? catalogue = null
    ) : this(connectionString, database) {
        // Setting a place writer switches OverlapAsync off and, without the matching injected
        // store, the tariff and terminal steps too.
        _places = places;
        // A missing fallback becomes a stub reporting zero writes, so a test boot never opens a
        // zone store for the fallback.
        _fallback = fallback ?? (_ => Task.FromResult(0));
        _tariffs = tariffs;
        _terminals = terminals;
        _catalogue = catalogue;
    }

    /// <summary>
    /// The key the host uses for this module in its ordered start-up.
    /// </summary>
    public string Module => "drayage";

    /// Ensures the indexes of every collection this module stores.
    public async Task EnsureSchemaAsync(CancellationToken ct = default) {
        // Every store is opened afresh over the same connection string and database, and the
        // indexes are awaited one collection at a time in this order; cancellation stops at the
        // next await and leaves earlier collections indexed.
        await new MongoPlaceStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoTerminalStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoShippingLineStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoLineTerminalStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoLaneStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoQuoteStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoQuoteContainerStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoChargeStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoBookingStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoBookingContainerStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoOrderStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoTripStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoContainerStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoEquipmentStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoZoneStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoAppointmentStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoYardPositionStore(_connectionString, _database)
            .EnsureIndexesAsync(ct).ConfigureAwait(false);
    }

    /// Production runs Places, then tariffs, then terminal coordinates – one
    /// report entry per collection.
    public async Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default)
        => SeedReport.Of(
            [
                .. (await PlacesAsync(ct).ConfigureAwait(false)).Written.Select(w => (w.Key, w.Value)),
                .. (await TariffsAsync(ct).ConfigureAwait(false)).Written.Select(w => (w.Key, w.Value)),
                .. (await TerminalCoordinatesAsync(ct).ConfigureAwait(false)).Written.Select(w => (w.Key, w.Value))
            ]);

    /// The grouped form: one group per parts collection, in the report's
    /// display order, so the seed says where each part's work happened.
    public IReadOnlyList<SeedStep> SeedSteps => new[] {
        new SeedStep("places", PlacesAsync, true),
        new SeedStep("tariffs", TariffsAsync),
        new SeedStep("terminal_coordinates", TerminalCoordinatesAsync),
        new SeedStep("overlap", OverlapAsync)
    };

    /// Drops the outdated zone and rate indexes a database keeps after an
    /// upgrade. Inert when the boot uses an injected place writer. Not part
    /// of the default seed – production seeding never drops anything; it
    /// runs on the one explicit seed step.
    private async Task<SeedReport> OverlapAsync(CancellationToken ct) {
        // An injected place writer marks the test form, so nothing is dropped; the same two keys
        // are still reported, at zero, so the report keeps the production shape.
        if (_places != null) return SeedReport.Of(("rate_zone_postal", 0), ("rate", 0));
        var zones = await new MongoZoneStore(_connectionString, _database)
            .DropOpenOwnerIndexAsync(ct).ConfigureAwait(false);
        var rates = await new MongoRateStore(_connectionString, _database)
            .DropRouteIndexAsync(ct).ConfigureAwait(false);
        // Each count is what the store's drop call returned, reported under "rate_zone_postal" and
        // "rate".
        return SeedReport.Of(("rate_zone_postal", zones), ("rate", rates));
    }

    /// The Places part: the injected writer (tests), else a MongoPlaceStore
    /// over this boot's connection string, followed by the zone fallback.
    private async Task<SeedReport> PlacesAsync(CancellationToken ct) {
        // Writes only the starter places not already stored and returns how many it added, so a
        // rerun over a seeded database reports zero.
        int written = await (_places ?? new MongoPlaceStore(_connectionString, _database))
            .AddMissingAsync(Ixrito.Drayage.Application.StarterPlaces.All, ct)
            .ConfigureAwait(false);
        // _fallback is null only from the public constructor, because the internal one always sets
        // at least a zero stub, so only production reaches the MongoZoneStore fallback.
        int fa = await (_fallback ?? new Func<CancellationToken, Task<int>>(new MongoZoneStore(_connectionString, _database).AddFallbackAsync))(ct)
            .ConfigureAwait(false);
        // Places are written before the zone fallback; the report carries "places" and "rate_zone"
        // as separate counts.
        return SeedReport.Of(("places", written), ("rate_zone", fa));
    }

    /// Fills in coordinates for every Terminal missing one from the live
    /// catalogue. Inert when the boot uses an injected place writer and no
    /// injected terminal store.
    private async Task<SeedReport> TerminalCoordinatesAsync(CancellationToken ct) {
        // Skipped only when a place writer is injected without a terminal store; injecting a
        // terminal store alone still runs the fill, with the Mongo catalogue unless a catalogue is
        // injected too.
        int n = _places != null && _terminals == null ? 0
            : await new Ixrito.Drayage.Application.TerminalCoordinateFill(
                _terminals ?? new MongoTerminalStore(_connectionString, _database),
                _catalogue ?? new MongoTerminalCatalogue(_connectionString, null))
            .FillAsync(ct).ConfigureAwait(false);
        // One entry under "terminals" holding the count the fill returned, zero when skipped.
        return SeedReport.Of(("terminals", n));
    }

    /// Seeds the standard tariff headers: the injected tariff store, else a
    /// MongoTariffStore over this boot's connection string; inert when the
    /// boot uses an injected place writer and no injected tariff store. The
    /// list is RateService.StandardTariffs.
    private async Task<SeedReport> TariffsAsync(CancellationToken ct) {
        // Runs in production (no place writer) or when a tariff store is injected; a test that
        // injects places but no tariff store writes nothing and reports zero.
        int written = _places == null || _tariffs != null
            ? await (_tariffs ?? new MongoTariffStore(_connectionString, _database))
                .AddMissingAsync(Ixrito.Drayage.Application.RateService.StandardTariffs, ct)
                .ConfigureAwait(false)
            : 0;
        // Reported under "rate_tariff", zero when the step is skipped.
        return SeedReport.Of(("rate_tariff", written));
    }

    /// The indexed field set.
    public static IReadOnlyList<string> IndexedFields { get; } = new[] { "name" };

    /// Terminal's indexed fields.
    public static IReadOnlyList<string> TerminalIndexedFields { get; } = new[] { "name",
        "operatorOrganizationId"
    };

    /// ShippingLine's: the SCAC.
    public static IReadOnlyList<string> ShippingLineIndexedFields { get; } = new[] { "scac" };

    /// LineTerminal's: the per-line membership lookup.
    public static IReadOnlyList<string> LineTerminalIndexedFields { get; } = new[] { "lineOrganizationId", "terminalId"
    };

    /// Lane's: the route (origin, destination kind and place).
    public static IReadOnlyList<string> LaneRouteFields { get; } = new[] { "originTerminalId", "destKind", "destRef" };

    /// Quote's indexed fields.
    public static IReadOnlyList<string> QuoteIndexedFields { get; } = new[] { "customerOrganizationId",
        "status",
        "laneCode",
        "parties.contactId"
    };

    /// Booking's indexed fields: the customer, the status, the customer's own
    /// reference and the contact who reserved.
    public static IReadOnlyList<string> BookingIndexedFields { get; } = new[] { "customerOrganizationId",
        "status",
        "custRef",
        "parties.contactId"
    };

    /// Booking's source-quote link: unique and sparse.
    public static (IReadOnlyList<string> Fields, bool Unique, bool Sparse) BookingQuoteIndex { get; } = (
        new[] { "fromQuoteRef" }, true, true);

    /// Order's indexed fields: the booking, the customer and the status.
    public static IReadOnlyList<string> OrderIndexedFields { get; } = new[] { "bookingRef", "customerOrganizationId",
        "status"
    };

    /// Trip's: by order, by driver and by status.
    public static IReadOnlyList<string> TripIndexedFields { get; } = new[] { "orderRef", "driverId", "status" };

    /// The owner lookup for charges.
    public static IReadOnlyList<string> ChargeOwnerFields { get; } = new[] { "ownerKind", "ownerRef" };
}
