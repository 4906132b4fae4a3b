// A small stand-in for a MongoDB server for running and testing this project here, not MongoDB.
// The wire: OP_MSG (and OP_QUERY for the first hello) over TCP on 127.0.0.1.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>A running stand-in server: started by <see cref="Start"/>, stopped by <see cref="Dispose"/>.</summary>
public sealed class Server : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener _listener;
    private readonly Commands _commands;
    private readonly CancellationTokenSource _stop = new();
    private readonly Timer _ttl;
    private readonly List<TcpClient> _clients = [];
    private int _requestId, _connectionId;

    /// <summary>The port it listens on (the one picked when started with port 0).</summary>
    public int Port { get; }

    public string DataDir { get; }

    /// <summary>A connection string for the driver that points at this server.</summary>
    public string ConnectionString => $"mongodb://127.0.0.1:{Port}/?directConnection=true";

    private Server(int port, string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        _commands = new Commands(new Store(DataDir));
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
        _ttl = new Timer(_ => _commands.ExpireTtl(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    /// <summary>Loads the data folder and listens on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static Server Start(int port, string dataDir) => new(port, dataDir);

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            client.NoDelay = true;
            lock (_clients) _clients.Add(client);
            _ = Serve(client, Interlocked.Increment(ref _connectionId));
        }
    }

    private async Task Serve(TcpClient client, int connectionId)
    {
        try
        {
            using var _ = client;
            var stream = client.GetStream();
            var header = new byte[16];
            while (!_stop.IsCancellationRequested)
            {
                if (await stream.ReadAtLeastAsync(header, 16, false, _stop.Token) < 16) return;
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                // A length outside 16 bytes to 64 MiB ends the connection with no reply, while
                // MongoDB's own limit on a message is 48,000,000 bytes (maxMessageSizeBytes).
                if (length < 16 || length > 64 * 1024 * 1024) return;
                var body = new byte[length - 16];
                if (await stream.ReadAtLeastAsync(body, body.Length, false, _stop.Token) < body.Length) return;
                // Only OP_MSG and OP_QUERY are read here. Any other opcode, OP_COMPRESSED
                // included, throws and closes the connection, while MongoDB also accepts
                // compressed messages.
                var (reply, wait) = opCode switch
                {
                    OpMsg => HandleMsg(body, requestId, connectionId),
                    OpQuery => (HandleQuery(body, requestId, connectionId), 0),
                    _ => throw new IOException($"unsupported opCode {opCode}"),
                };
                // A monitor's awaitable hello is answered after its maxAwaitTimeMS, as nothing here ever changes.
                if (wait > 0) await Task.Delay(wait, _stop.Token);
                if (reply is not null) await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { lock (_clients) _clients.Remove(client); }
    }

    private (byte[]?, int) HandleMsg(byte[] body, int requestId, int connectionId)
    {
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // When the checksumPresent bit is set, the four trailing checksum bytes are cut off and
        // never checked, unlike MongoDB, which verifies the CRC-32C.
        int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
        int pos = 4;
        BsonDocument? command = null;
        var sequences = new List<(string, BsonArray)>();
        while (pos < end)
        {
            byte kind = body[pos++];
            int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            if (kind == 0)
            {
                command = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(pos, size).ToArray());
                pos += size;
            }
            else
            {
                int sectionEnd = pos + size;
                int at = pos + 4;
                int nul = Array.IndexOf(body, (byte)0, at);
                var identifier = System.Text.Encoding.UTF8.GetString(body, at, nul - at);
                at = nul + 1;
                var docs = new BsonArray();
                while (at < sectionEnd)
                {
                    int docSize = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(at));
                    docs.Add(BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(at, docSize).ToArray()));
                    at += docSize;
                }
                sequences.Add((identifier, docs));
                pos = sectionEnd;
            }
        }
        if (command is null) throw new IOException("OP_MSG without a body section");
        foreach (var (identifier, docs) in sequences) command[identifier] = docs;
        var db = command.GetValue("$db", "admin").AsString;
        var result = _commands.Run(command, db, connectionId);
        if ((flags & 2) != 0) return (null, 0); // moreToCome: the client wants no answer
        int wait = command.Contains("topologyVersion") && command.GetValue("maxAwaitTimeMS", 0).ToInt32() is int ms ? ms : 0;

        var doc = result.ToBson();
        var reply = new byte[16 + 4 + 1 + doc.Length];
        WriteHeader(reply, requestId, OpMsg);
        reply[20] = 0;
        doc.CopyTo(reply, 21);
        return (reply, wait);
    }

    private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        int pos = 4;
        int nul = Array.IndexOf(body, (byte)0, pos);
        var fullName = System.Text.Encoding.UTF8.GetString(body, pos, nul - pos);
        pos = nul + 1 + 8;
        int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
        var query = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(pos, size).ToArray());
        if (query.TryGetValue("$query", out var wrapped)) query = wrapped.AsBsonDocument;
        var db = fullName.Split('.')[0];
        // Any command sent to a .$cmd namespace is run over OP_QUERY here, whereas current MongoDB
        // servers answer OP_QUERY only for the hello and isMaster handshake.
        BsonDocument result = fullName.EndsWith(".$cmd")
            ? _commands.Run(query, db, connectionId)
            : new BsonDocument { { "ok", 0 }, { "errmsg", "OP_QUERY is only answered for commands" }, { "code", 352 }, { "codeName", "UnsupportedOpQueryCommand" } };
        var doc = result.ToBson();
        var reply = new byte[16 + 20 + doc.Length];
        WriteHeader(reply, requestId, OpReply);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), 8); // AwaitCapable
        BinaryPrimitives.WriteInt64LittleEndian(reply.AsSpan(20), 0);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(28), 0);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1);
        doc.CopyTo(reply, 36);
        return reply;
    }

    private void WriteHeader(byte[] reply, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(reply, reply.Length);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(4), Interlocked.Increment(ref _requestId));
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), opCode);
    }

    /// <summary>Stops listening, closes the connections and writes anything not yet written.</summary>
    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _ttl.Dispose();
        _listener.Stop();
        lock (_clients) foreach (var c in _clients) c.Dispose();
        _commands.Flush();
    }
}
