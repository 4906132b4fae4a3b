namespace Ixrito.Application;

/// <summary>
/// The <c>reference</c> tier's operation -- copy the master archive into a
/// target, so they can diverge.
/// </summary>
public interface IReferenceTier
{
    /// <param name="collections">
    /// The master's internal collection names to copy.
    /// </param>
    Task<ReferenceCopyReport> CopyFromMasterAsync(
        string master, string target,
        IReadOnlyCollection<string>? collections = null, CancellationToken ct = default);
}
