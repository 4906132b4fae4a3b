using Ixrito.Application;
using Ixrito.Communications.Application.Hosting;

namespace Ixrito.Communications.Storage;

/// <summary>
/// The module boot for communications: the stores' indexes (the outbox TTL among them) and the
/// seeded SMTP channel.
/// </summary>
/// <remarks>
/// The boot drives the stores' own methods, so the schema it creates is the schema the stores read.
/// The seed is <see cref="ChannelScaffold.EnsureChannelAsync"/>, which writes only into an empty
/// channel list and nothing at all without the IXRITO_SMTP_* variables.
/// </remarks>
public sealed class CommunicationsBoot : IModuleBoot
{
    private readonly string _connectionString;
    private readonly string _database;
    private readonly CommunicationsBootOptions _options;

    public CommunicationsBoot(string connectionString, string database, CommunicationsBootOptions options)
    {
        _connectionString = connectionString;
        _database = database;
        _options = options;
    }

    /// <inheritdoc />
    public string Module => CommunicationsStorageRegistration.Module;

    /// <inheritdoc />
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        var db = new CommunicationsDatabase(_connectionString, _database);
        await new MongoMessageStore(db).EnsureIndexesAsync(_options.MessageRetention, ct).ConfigureAwait(false);
        await new MongoChannelStore(db).EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoReplyStore(db).EnsureIndexesAsync(ct).ConfigureAwait(false);
        await new MongoSettingsStore(db).EnsureIndexesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SeedReport> SeedAndReportAsync(CancellationToken ct = default)
    {
        var channels = new MongoChannelStore(new CommunicationsDatabase(_connectionString, _database));
        // One channel row and its one connection row, or nothing.
        return await ChannelScaffold.EnsureChannelAsync(channels, _options.Smtp, ct).ConfigureAwait(false)
            ? new SeedReport(new Dictionary<string, int> { ["channels"] = 1, ["connections"] = 1 })
            : SeedReport.Nothing;
    }
}
