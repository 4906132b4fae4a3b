namespace BriraBex;

/// <summary>Somewhere a map can keep the tiles it has shown, keyed by where the person had it open.</summary>
public interface ITileStore
{
    /// <summary>
    /// Null means the key has no stored tile.
    /// </summary>
    Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken);
    Task PutAsync(string key, byte[] bytes, CancellationToken cancellationToken);
}
