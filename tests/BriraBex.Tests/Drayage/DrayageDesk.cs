using Ixrito.Accounting.Application;
using Ixrito.Accounting.Storage;
using Ixrito.Application;
using Ixrito.Drayage;
using Ixrito.Drayage.Accounting;
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Storage;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex.Tests.Drayage;

/// <summary>
/// The drayage module composed as the program's DrayageModules.Drayage and DrayageModules.Accounting compose it
/// (local MongoDB stores, the reference tier, the accounting bridge), over the stand-in, with every module boot run.
/// </summary>
internal sealed class DrayageDesk(ServiceProvider services)
{
    public ServiceProvider Services { get; } = services;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static IServiceCollection Compose(IServiceCollection services, string connection, string database, string accounting)
    {
        // DrayageModules.Drayage, without a data API: the module, its accounting bridge, its stores, the reference tier.
        services.AddDrayageModule();
        services.AddDrayageAccounting();
        services.AddDrayageStorage(connection, database);
        services.AddReferenceTier(connection, DrayageStorageRegistration.ReferenceCollections);
        // DrayageModules.Accounting: the services and storage the bridge reads, with the program's seed.
        services.AddAccountingServices();
        services.AddAccountingStorage(connection, accounting, "freight-standard");
        return services;
    }

    /// <param name="adjust">Registrations made ahead of the program's (connection, drayage database), which TryAdd keeps.</param>
    public static async Task<DrayageDesk> OpenAsync(MongoFixture mongo, Action<IServiceCollection, string, string>? adjust = null)
    {
        var (connection, database) = (mongo.ConnectionString, MongoFixture.NewDatabase("dray"));
        var services = new ServiceCollection();
        adjust?.Invoke(services, connection, database);
        var desk = new DrayageDesk(Compose(services, connection, database, MongoFixture.NewDatabase("acct")).BuildServiceProvider());
        await ModuleBoot.RunAsync(desk.Services.GetServices<IModuleBoot>(), null);
        return desk;
    }

    public async Task<string> OrganizationAsync(string name) =>
        (await Get<IOrganizationRegistrar>().CreateAsync(name)).Id;

    /// <summary>A marine terminal at Savannah, operated by a new organization.</summary>
    public async Task<Terminal> TerminalAsync(string name)
    {
        var saved = await Get<TerminalService>().SaveAsync(
            new Terminal("", name, await OrganizationAsync(name + " operator"), PortLocode: "USSAV"));
        Assert.Null(saved.Refusal);
        return saved.Terminal;
    }

    /// <summary>A lane between two new terminals.</summary>
    public async Task<Lane> LaneAsync(string code)
    {
        var (from, to) = (await TerminalAsync(code + " origin"), await TerminalAsync(code + " destination"));
        var saved = await Get<LaneService>().SaveAsync(
            new Lane(code, code, "", from.Id, LaneDestinationKind.Facility, to.Id, 12), create: true);
        Assert.Null(saved.Refusal);
        return saved.Lane!;
    }

    /// <summary>A line-haul rate on the standard income tariff between the lane's two terminals.</summary>
    public static Rate LineHaul(string id, Lane lane, RatePrice price) => new(id, RateResolver.StandardIncome, "DRY-100-LH",
        new RateEndpoint(RateEndpointType.Terminal, lane.OriginTerminalId),
        new RateEndpoint(RateEndpointType.Terminal, lane.DestinationRef), price);
}
