namespace Ixrito.Drayage.Application;

/// <summary>
/// Catalogue rows arrived without a map point because the published file carried none, while Places
/// meanwhile learned coordinates from another source. This fills the gap: every catalogue-owned terminal
/// with no point of its own takes the coordinates its catalogue row names today.
///
/// Only catalogue-owned terminals. A hand-keyed row's coordinates were chosen by a person and nothing
/// here overwrites what a person chose. A terminal this side added is never touched.
/// </summary>
public sealed class TerminalCoordinateFill
{
    private readonly ITerminalStore terminalStore;
    private readonly ITerminalCatalogue terminalCatalogue;

    ///<summary>Creates the fill with the terminal store and the catalogue it reads from.</summary>
    public TerminalCoordinateFill(ITerminalStore terminals, ITerminalCatalogue catalogue)
    {
        terminalStore = terminals;
        terminalCatalogue = catalogue;
    }

    ///<summary>Fills the missing coordinates in place. Returns how many terminals it saved.</summary>
    public async Task<int> FillAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Terminal> existing = await terminalStore.ListAsync(ct).ConfigureAwait(false);
        // A terminal missing either coordinate counts as missing, so a half-set point is replaced
        // whole by the catalogue pair rather than mixed.
        List<Terminal> missing = existing.Where(t => t is { FromCatalogue: true, Latitude: null } or { FromCatalogue: true, Longitude: null })
                                         .ToList();

        // Nothing to fill means no catalogue call at all.
        if (missing.Count == 0)
        {
            return 0;
        }

        IReadOnlyList<CatalogueTerminal> fromCatalogue = await terminalCatalogue.FindAsync([.. missing.Select(t => t.CatalogueId)], ct)
                                                                                .ConfigureAwait(false);

        // ToDictionary throws on a repeated Id, so the catalogue must return each id at most once.
        Dictionary<string, CatalogueTerminal> entries = fromCatalogue.ToDictionary(e => e.Id, StringComparer.Ordinal);
        int filled = 0;

        foreach (Terminal terminal in missing)
        {
            // A terminal whose catalogue row is gone is skipped and stays without a point.
            if (!entries.TryGetValue(terminal.CatalogueId, out CatalogueTerminal? entry) || entry is null)
            {
                continue;
            }

            double? entryLatitude = entry.Latitude;
            double? entryLongitude = entry.Longitude;

            // Both coordinates must be present; a catalogue row with only one leaves the terminal
            // untouched rather than half-filled.
            if (entryLatitude is not { } latitude || entryLongitude is not { } longitude)
            {
                continue;
            }

            // Each terminal is saved on its own; a failure partway leaves the earlier saves in
            // place and the count unreturned.
            await terminalStore.SaveAsync(terminal with { Latitude = latitude, Longitude = longitude }, ct).ConfigureAwait(false);
            filled++;
        }

        return filled;
    }
}
