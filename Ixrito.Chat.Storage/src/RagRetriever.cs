using System.Net.Http.Json;
using MongoDB.Bson;
using MongoDB.Driver;
using Ixrito.Persistence;
using Ixrito.Chat.Application;

namespace Ixrito.Chat.Storage;

/// <summary>
/// The question-time half of the RAG pipeline:
/// embed q → <c>$search</c> over the corpus (`cosmosSearch` is the stage that
/// needs the CosmosDB MongoDB API vCore service).
///
/// <para>Same-model-in, same-model-out: a question embedded by a
/// different model than the corpus produces hits that are silently wrong (the
/// nearest neighbours are neighbours of the wrong space), and `rag.corpus_meta`
/// records which embedder built the index — a mismatch against
/// <see cref="EmbedModel"/> fails loudly rather than returning plausible garbage.</para>
/// </summary>
public sealed class RagRetriever : IDisposable
{
    public const string EmbedModel = "nomic-embed-text";
    public const string EmbedUrlEnvVar = "IXRITO_EMBED_URL";
    public const string DefaultEmbedUrl = "http://10.99.99.1:11434";

    private readonly HttpClient _http;
    private readonly IMongoCollection<BsonDocument> _chunks;
    private readonly IMongoCollection<BsonDocument> _meta;

    /// <summary>
    /// The Mongo database the retriever reads (the given one, otherwise
    /// whatever `rag` resolved to at construction).
    /// </summary>
    public string DatabaseName { get; }

    /// <param name="embedUrl">
    /// Which Ollama serves the same-model embedder. Defaults to the
    /// <c>IXRITO_EMBED_URL</c> env var, then <see cref="DefaultEmbedUrl"/>.
    /// </param>
    public RagRetriever(string connectionString, string? embedUrl = null,
        string? database = null, string collection = "chunks")
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(embedUrl
                ?? Environment.GetEnvironmentVariable(EmbedUrlEnvVar)
                ?? DefaultEmbedUrl),
            Timeout = TimeSpan.FromSeconds(20),
        };
        DatabaseName = database ?? DocumentDatabaseName.ResolveUnbundled("rag");
        var db = DocumentDatabase.Connect(connectionString, DatabaseName);
        _chunks = db.GetCollection<BsonDocument>(collection);
        _meta = db.GetCollection<BsonDocument>(collection + "_meta");
    }

    /// <summary>
    /// Null when the corpus meta is unknown or matches; otherwise the
    /// loud, replacement-pointing error message.
    /// </summary>
    public static string? MismatchError(string? metaEmbedder, int? metaDims,
        string embedder, int dims)
    {
        if (metaEmbedder is null || metaDims is null) return null;
        if (metaEmbedder == embedder && metaDims == dims) return null;
        return $"Embedder mismatch: the corpus was built with {metaEmbedder} ({metaDims} dims) " +
               $"but this run is using {embedder} ({dims} dims). Same-model in, same-model out — " +
               $"re-run 'rag index' after deliberately changing the embedder, never mix.";
    }

    public async Task<IReadOnlyList<RagHit>> SearchAsync(string query, int k = 4, CancellationToken ct = default)
    {
        var meta = await _meta.Find(Builders<BsonDocument>.Filter.Eq("_id", "corpus"))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (meta is null) return Array.Empty<RagHit>();        // no corpus yet

        var response = await _http.PostAsJsonAsync("/api/embed",
            new { model = EmbedModel, input = new[] { query } }, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var embedded = await response.Content.ReadFromJsonAsync<EmbedResponse>(ct).ConfigureAwait(false);
        var vector = embedded!.embeddings[0];

        var mismatch = MismatchError(meta["embedder"].AsString, meta["dimensions"].AsInt32,
            EmbedModel, vector.Length);
        if (mismatch is not null) throw new RagMismatchException(mismatch);

        // `k` is passed literally and `numCandidates` is omitted.
        var hits = await _chunks.Aggregate()
            .AppendStage<BsonDocument>(new BsonDocument("$search", new BsonDocument("cosmosSearch",
                new BsonDocument
                {
                    ["vector"] = new BsonArray(vector),
                    ["path"] = "embedding",
                    ["k"] = k,
                })))
            .Project(new BsonDocument { ["title"] = 1, ["source"] = 1, ["text"] = 1,
                ["score"] = new BsonDocument("$meta", "searchScore") })
            .ToListAsync(ct).ConfigureAwait(false);

        return hits.Select(d => new RagHit(d["title"].AsString, d["source"].AsString,
            d["text"].AsString, d["score"].ToDouble())).ToList();
    }

    public void Dispose() => _http.Dispose();

    private sealed record EmbedResponse(float[][] embeddings);
}
