// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// Usage: MongoStandIn --port 27017 --dbpath <folder>
using MongoStandIn;

int port = 27017;
string dbPath = "mongo-data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--dbpath": dbPath = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}; usage: MongoStandIn --port <port> --dbpath <folder>"); return 2;
    }
}

using var server = Server.Start(port, dbPath);
Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{server.Port}, data in {server.DataDir}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => { server.Dispose(); stopped.TrySetResult(); };
await stopped.Task;
return 0;
