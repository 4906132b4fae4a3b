// A stand-in for the outside loader that fills Drayage's reference collections, for running this project here: not
// that loader, which is not part of this project and cannot be had. It reads reference-data.json beside it (a few
// public facts: countries, UN/LOCODE places, SMDG terminals, cities around Los Angeles/Long Beach with their postal
// codes), each collection's rows in the shape the readers of Ixrito.Drayage.Storage map, and writes every one of
// DrayageStorageRegistration.ReferenceCollections into the reference master database
// (DocumentDatabaseName.ResolveReferenceMaster: the database the reference tier copies from, and the one a run
// without a product reads), replacing what the collection held.
//
//   dotnet stubs/ReferenceLoader/bin/Debug/net10.0/reference-loader-standin.dll [--mongo <connection>] [--data <file>]
//
// Without --mongo it takes the connection the program's drayage module takes (DocumentConnection.Resolve).

using Ixrito.Drayage.Storage;
using Ixrito.Persistence;
using ReferenceLoader;

const string usage = "usage: reference-loader-standin [--mongo <connection>] [--data <file>]";
string? mongo = null;
var file = Loader.DataFile;
for (var i = 0; i < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--mongo" when i + 1 < args.Length: mongo = args[i + 1]; break;
        case "--data" when i + 1 < args.Length: file = args[i + 1]; break;
        default: Console.Error.WriteLine(usage); return 2;
    }
}
mongo ??= DocumentConnection.Resolve(DrayageStorageRegistration.Module);
if (mongo is null)
{
    Console.Error.WriteLine($"[reference-loader] no connection: --mongo, or {DocumentConnection.SharedFile}");
    return 2;
}
foreach (var (collection, rows) in await Loader.LoadAsync(mongo, file))
    Console.WriteLine($"[reference-loader] {DocumentDatabaseName.ResolveReferenceMaster()}.{collection}: {rows}");
return 0;

namespace ReferenceLoader
{
    using MongoDB.Bson;
    using MongoDB.Driver;

    public static class Loader
    {
        /// <summary>The data file beside the loader.</summary>
        public static string DataFile => Path.Combine(AppContext.BaseDirectory, "reference-data.json");

        /// <summary>Replaces each reference collection of the master database with the file's rows for it.</summary>
        public static async Task<IReadOnlyList<(string Collection, int Rows)>> LoadAsync(string connection, string? file = null)
        {
            var data = BsonDocument.Parse(await File.ReadAllTextAsync(file ?? DataFile));
            var database = DocumentDatabase.Connect(connection, DocumentDatabaseName.ResolveReferenceMaster());
            var loaded = new List<(string, int)>();
            foreach (var name in DrayageStorageRegistration.ReferenceCollections)
            {
                var rows = data[name].AsBsonArray.Select(r => r.AsBsonDocument).ToList();
                var collection = database.GetCollection<BsonDocument>(name);
                await collection.DeleteManyAsync(FilterDefinition<BsonDocument>.Empty);
                await collection.InsertManyAsync(rows);
                loaded.Add((name, rows.Count));
            }
            return loaded;
        }
    }
}
