/*
 * Runs the drayage module on a client whose stores are relay calls into a second provider backed
 * by MongoDB stores. It checks that a zone saved on the client lands in the server's store and
 * lists back through the relay.
 */
using Ixrito.Application.Relay;
using Ixrito.Drayage;
using Ixrito.Drayage.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex.Tests.Drayage;

/// <summary>
/// A relay host's drayage: the module over the relay clients (as DrayageDataApi composes it), reaching a server
/// whose drayage dispatchers answer from its own MongoDB stores.
/// </summary>
public sealed class DrayageRelayTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task Zones_kept_over_the_relay_land_in_the_servers_store_and_read_back()
    {
        // The relay dispatchers are registered ahead of the program's composition, so this
        // provider can answer relay calls.
        var server = await DrayageDesk.OpenAsync(mongo, (services, _, _) => services.AddDrayageRelayDispatchers());
        var router = new RelayRouter(server.Services.GetServices<IRelayDispatcher>());
        // The in-process transport hands each call to the router and resolves it against the
        // server's provider.
        var relay = new RelayClient(new InProcessRelayTransport(router, _ => server.Services), "test");
        var client = new ServiceCollection().AddDrayageModule();
        DrayageClientRegistration.AddDrayageClient(client, relay);
        var zones = client.BuildServiceProvider().GetRequiredService<ZoneService>();

        var saved = (await zones.SaveEditAsync(new Zone("", "Savannah metro", Basis: "Port-adjacent ZIPs"), true,
            ["31401", "31402"], zones.Today, null)).Saved!;

        Assert.Equal(["31401", "31402"], (await server.Get<IZoneStore>().MembershipsAsync()).Select(m => m.PostalCode).Order());
        var listing = await zones.ListAsync();
        // The listing holds the new zone first, then the fallback zone.
        Assert.Equal([saved.Id, ZoneService.FallbackId], listing.Rows.Select(r => r.Zone.Id));
        Assert.Equal((zones.Today, 2), (listing.Rows[0].Zone.Created, listing.HeldCodes));
    }
}
