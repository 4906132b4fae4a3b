namespace BriraBex.Tests;

/// <summary>
/// A MongoDB stand-in (stubs/MongoStandIn) started in this process for the tests of one class; each test asks
/// for a database of its own, so tests never see each other's rows.
/// </summary>
public sealed class MongoFixture : IDisposable
{
    private readonly MongoStandIn.Server _server =
        MongoStandIn.Server.Start(0, Directory.CreateTempSubdirectory("mongo-standin").FullName);

    public string ConnectionString => _server.ConnectionString;

    /// <summary>A database name no other test uses.</summary>
    public static string NewDatabase(string prefix = "test") => $"{prefix}_{Guid.NewGuid():N}";

    public void Dispose() => _server.Dispose();
}
