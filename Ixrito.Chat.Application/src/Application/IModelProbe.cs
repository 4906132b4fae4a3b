namespace Ixrito.Chat.Application;

/// <summary>
/// Asks a configured provider endpoint for the models it serves.
/// </summary>
public interface IModelProbe
{
    /// <summary>
    /// Lists the endpoint’s models.
    /// </summary>
    /// <returns>Empty when the endpoint could not be reached or named none.</returns>
    Task<IReadOnlyList<string>> ListModelsAsync(
        string accountId,
        string url,
        string? apiKey,
        CancellationToken ct);
}
