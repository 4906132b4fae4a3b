using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>
/// Everything the factory keeps, materialised from MongoDB as documents — pipelines with their embedded graph,
/// the datasets they read and write, triggers, linked services, alerts, monitoring and notebooks — with the two
/// caller ports (<see cref="IPipelineStore"/> and <see cref="IPipelineGraphStore"/>) implemented by one store.
/// </summary>
public sealed class FactoryStores
{
    /// <param name="connectionString">The document database connection string.</param>
    public FactoryStores(string connectionString, string? database = null)
        : this(new FactoryDatabase(connectionString, database)) { }

    public FactoryStores(FactoryDatabase database)
    {
        Database = database;
        // One instance serves both pipeline ports, so Pipelines and Graphs always share the same
        // collection handle and clock.
        var pipelines = new MongoPipelineStore(database);
        Pipelines = pipelines;
        Graphs = pipelines;
        Datasets = new MongoDatasetStore(database);
        LinkedServices = new MongoLinkedServiceStore(database);
        Triggers = new MongoTriggerStore(database);
        Alerts = new MongoAlertStore(database);
        Monitoring = new MongoMonitoringStore(database);
        Notebooks = new MongoNotebookStore(database);
    }

    public FactoryDatabase Database { get; }

    public IPipelineStore Pipelines { get; }
    public IPipelineGraphStore Graphs { get; }
    public IDatasetStore Datasets { get; }
    public ILinkedServiceStore LinkedServices { get; }
    public ITriggerStore Triggers { get; }
    public IAlertStore Alerts { get; }
    public IMonitoringStore Monitoring { get; }
    public INotebookStore Notebooks { get; }

    /// <summary>Create indexes for the queries the factory actually runs, so listing the estate stays a scan of a
    /// few collections rather than of every document in them.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default) => Database.EnsureIndexesAsync(ct);
}

/// <summary>
/// The datafactory's document database — a MongoDB database, named and owned in one place.
/// </summary>
public sealed class FactoryDatabase
{
    public const string DefaultDatabase = "ixrito_datafactory";

    /// <summary>
    /// Init-only so tests can supply a fixed clock; every store reads it once at construction, so
    /// it must be set before FactoryStores is built.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    public FactoryDatabase(string connectionString, string? database = null)
    {
        // With no database given, the name comes from DocumentDatabaseName.Resolve rather than
        // from DefaultDatabase.
        Db = DocumentDatabase.Connect(connectionString, database ?? DocumentDatabaseName.Resolve("datafactory"));
    }

    public IMongoDatabase Db { get; }
    public string DatabaseName => Db.DatabaseNamespace.DatabaseName;

    internal async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        var runs = Db.GetCollection<RunDocument>("runs");
        // Serves a pipeline's run history newest first; the second index serves the estate-wide
        // run list, which filters on no pipeline.
        await runs.Indexes.CreateOneAsync(new CreateIndexModel<RunDocument>(
            Builders<RunDocument>.IndexKeys.Ascending(r => r.PipelineId).Descending(r => r.Started)), cancellationToken: ct).ConfigureAwait(false);
        await runs.Indexes.CreateOneAsync(new CreateIndexModel<RunDocument>(
            Builders<RunDocument>.IndexKeys.Descending(r => r.Started)), cancellationToken: ct).ConfigureAwait(false);

        // Cleared comes first so open alerts can be read newest-raised first without a scan.
        await Db.GetCollection<AlertDocument>("alerts").Indexes.CreateOneAsync(
            new CreateIndexModel<AlertDocument>(Builders<AlertDocument>.IndexKeys.Ascending(a => a.Cleared).Descending(a => a.Raised)), cancellationToken: ct).ConfigureAwait(false);

        // Matches the folder-then-title listing of notebooks.
        await Db.GetCollection<NotebookDocumentRecord>("notebooks").Indexes.CreateOneAsync(
            new CreateIndexModel<NotebookDocumentRecord>(Builders<NotebookDocumentRecord>.IndexKeys.Ascending(n => n.Folder).Ascending(n => n.Title)), cancellationToken: ct).ConfigureAwait(false);
    }
}
