using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Pipelines;

namespace Ixrito.DataFactory.Application.Shell;

/// <summary>The IDE's bottom status strip: the design surface's two facts —
/// how much of it has never been published, and how many of the connections
/// are proven — as short parts joined by <see cref="Separator"/> (app-wide:
/// "N unpublished  ·  M of N services reachable"). Zero parts are no part; an
/// all-zero surface reads empty.</summary>
public static class StatusStrip
{
    /// <summary>The boundary between the parts.</summary>
    public const string Separator = "  ·  ";

    /// <summary>Reads both stores and composes the strip, empty on a surface
    /// that has neither pipelines nor connections to speak of.</summary>
    public static async Task<string> TextAsync(IPipelineStore pipelines, ILinkedServiceStore services, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pipelines);
        ArgumentNullException.ThrowIfNull(services);

        IReadOnlyList<PipelineSummary> all = await pipelines.ListAsync(ct).ConfigureAwait(false);
        // Dirty pipelines are queried only when pipelines exist; an empty surface costs one read.
        int unpublished = all.Count is 0 ? 0 : (await pipelines.DirtyAsync(ct).ConfigureAwait(false)).Count;
        IReadOnlyList<LinkedServiceSummary> linked = await services.ListAsync(ct).ConfigureAwait(false);
        return Text(all.Count, unpublished, linked);
    }

    /// <summary>The strip line from the two counts.</summary>
    public static string Text(int pipelines, int unpublished, IReadOnlyList<LinkedServiceSummary> services)
    {
        ArgumentNullException.ThrowIfNull(services);

        var parts = new List<string>(capacity: 2);
        if (pipelines > 0)
        {
            // Example: 3 pipelines with 0 unpublished read "all published"; with 2 unpublished
            // they read "2 unpublished".
            parts.Add(unpublished > 0 ? $"{unpublished} unpublished" : "all published");
        }

        if (services.Count > 0)
        {
            // Health states other than Reachable and Untested are counted only in the total.
            // Example: 4 services, 2 reachable and 1 untested, read "2 of 4 services reachable, 1
            // untested".
            int reachable = services.Count(summary => summary.Health is ServiceHealth.Reachable);
            int untested = services.Count(summary => summary.Health is ServiceHealth.Untested);
            string noun = services.Count is 1 ? "service" : "services";
            parts.Add(
                $"{reachable} of {services.Count} {noun} reachable"
                + (untested > 0 ? $", {untested} untested" : ""));
        }

        // With no pipelines and no services, parts is empty and the strip is an empty string.
        return string.Join(Separator, parts);
    }
}
