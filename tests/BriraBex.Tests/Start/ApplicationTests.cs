/*
 * Tests application plumbing with in-memory stubs. It covers a relay round trip of the map tile
 * port over an in-process transport, tile-key zoom and coverage maths, and query engine filtering,
 * ordering and text matching. It also reads the platform environment directory from a stubbed HTTP
 * handler.
 */
using System.Net;
using System.Text;
using Ixrito.Application;
using Ixrito.Application.Relay;
using Ixrito.Data;
using Ixrito.Platform.Client;

namespace BriraBex.Tests.Start;

public sealed class ApplicationTests
{
    private sealed class Services(object service) : IServiceProvider
    {
        /// <summary>
        /// Returns the single wrapped instance for any type that instance can be assigned to, and
        /// null for every other type.
        /// </summary>
        public object? GetService(Type type) => type.IsInstanceOfType(service) ? service : null;
    }

    private sealed class Tiles : IMapTiles
    {
        /// <summary>
        /// Only the set "roads" exists.
        /// </summary>
        public Task<bool> HasAsync(string set, CancellationToken ct = default) => Task.FromResult(set == "roads");

        /// <summary>
        /// A "roads" tile goes through MapTileCodec.Encode and Decode before it is returned. For
        /// any other set, the throw expression runs while the argument is evaluated, so the
        /// exception is thrown synchronously instead of as a faulted task.
        /// </summary>
        public Task<MapTile?> ReadAsync(string set, int z, int x, int y, CancellationToken ct = default) =>
            Task.FromResult<MapTile?>(set == "roads"
                ? MapTileCodec.Decode(set, z, x, y, MapTileCodec.Encode(new MapTile(set, z, x, y,
                    [new MapTileFeature("a", "Main St", null, [[(0, 0), (4096, 4096)]], false)])))
                : throw new InvalidOperationException("no such set"));
    }

    [Fact]
    public async Task Relay_round_trips_a_platform_port_through_the_router()
    {
        var router = new RelayRouter(PlatformRelay.Dispatchers());
        // The transport asks the factory for a service provider that wraps a fresh Tiles stub. The
        // client is given "dev" as its second argument.
        var client = new RelayClient(new InProcessRelayTransport(router, _ => new Services(new Tiles())), "dev");
        var tiles = PlatformRelay.MapTiles(client);

        Assert.True(await tiles.HasAsync("roads"));
        var tile = await tiles.ReadAsync("roads", 13, 10, 20);
        var feature = Assert.Single(tile!.Features);
        // The feature's name and the second point's Ix of 4096 must survive the codec and the
        // relay.
        Assert.Equal(("Main St", 4096), (feature.Name, feature.Parts[0][1].Ix));

        // The stub's InvalidOperationException reaches the caller as a RelayException with the
        // code "failed".
        var fault = await Assert.ThrowsAsync<RelayException>(() => tiles.ReadAsync("lakes", 1, 0, 0));
        Assert.Equal("failed", fault.Code);
    }

    [Fact]
    public void Tile_keys_cover_a_viewport_at_the_keyed_zoom()
    {
        Assert.Equal(9, TileKey.KeyZoomFor(12, TileKey.KeyedZooms));
        Assert.Equal(6, TileKey.KeyZoomFor(3, TileKey.KeyedZooms));
        var tile = MapTileCodec.Bounds(9, 100, 200);
        // A box shrunk by 0.01 on every side of tile 9/100/200 is covered by that key alone.
        // Widening the tile by 0.01 to the east and south spans two columns by two rows, which
        // gives four keys.
        var inside = new GeoBounds(tile.West + 0.01, tile.South + 0.01, tile.East - 0.01, tile.North - 0.01);
        Assert.Equal(["9/100/200"], TileKey.Covering(inside, 9));
        Assert.Equal(4, TileKey.Covering(tile with { East = tile.East + 0.01, South = tile.South - 0.01 }, 9).Count);
    }

    [Fact]
    public void Query_engine_filters_orders_and_pages_a_data_source()
    {
        var schema = new QuerySchema();
        // The rows are anonymous objects with capitalised properties, while the conditions and
        // ordering name them in lower case.
        schema.Register("loads", new object[]
        {
            new { Id = 1, Port = "Oakland", Weight = 12 },
            new { Id = 2, Port = "Long Beach", Weight = 30 },
            new { Id = 3, Port = "Oakland", Weight = 25 },
        });
        var result = new QueryEngine(schema).Execute(Query.From("loads")
            .Where(f => f.Condition("port", QueryOperator.Equal, "Oakland"))
            .OrderBy("weight", descending: true));
        // Two Oakland rows match, and ordering by descending weight puts 25 before 12, giving Ids
        // 3 and 1. Ids are read by reflection because the rows are anonymous.
        Assert.Equal(2, result.TotalCount);
        Assert.Equal([3, 1], result.Items.Select(i => (int)i.GetType().GetProperty("Id")!.GetValue(i)!));
        // Querying a source that was never registered throws.
        Assert.Throws<InvalidOperationException>(() => new QueryEngine(schema).Execute(Query.From("trips")));
    }

    [Fact]
    public void Query_engine_matches_a_guid_or_offset_date_attribute_by_its_text()
    {
        var id = Guid.NewGuid();
        var at = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.FromHours(2));
        var schema = new QuerySchema();
        schema.Register("loads", new object[] { new { Id = id, At = at }, new { Id = Guid.NewGuid(), At = at.AddDays(1) } });
        var engine = new QueryEngine(schema);
        // The Guid is matched by its string form.
        Assert.Equal(1, engine.Execute(Query.From("loads").Where(f => f.Condition("id", QueryOperator.Equal, id.ToString()))).TotalCount);
        // Matching on the exact offset text of the first row's time excludes that row, so 1 of the
        // 2 rows remains.
        Assert.Equal(1, engine.Execute(Query.From("loads").Where(f => f.Condition("at", QueryOperator.NotEqual, "2026-03-01T08:00:00+02:00"))).TotalCount);
    }

    /// <summary>
    /// Records the request URI and always answers with the given status and a UTF-8 JSON body.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task Platform_client_reads_environments_and_refuses_incomplete_rows()
    {
        var hub = new Answer(HttpStatusCode.OK, """[{"id":"e1","name":"dev","type":"Development"}]""");
        var directory = new PlatformEnvironmentDirectory(new HttpClient(hub) { BaseAddress = new Uri("http://127.0.0.1:9/api/") });
        var env = Assert.Single(await directory.ListAsync());
        Assert.Equal(("e1", "dev"), (env.Id, env.Name));
        // The relative request is resolved under the "/api/" base address, giving
        // "/api/install/environments".
        Assert.Equal("/api/install/environments", hub.Asked!.AbsolutePath);

        // A row with only an id, missing its name and type, makes ListAsync throw
        // HttpRequestException.
        var broken = new PlatformEnvironmentDirectory(new HttpClient(new Answer(HttpStatusCode.OK, """[{"id":"e1"}]""")) { BaseAddress = new Uri("http://127.0.0.1:9/") });
        await Assert.ThrowsAsync<HttpRequestException>(() => broken.ListAsync());
    }
}
