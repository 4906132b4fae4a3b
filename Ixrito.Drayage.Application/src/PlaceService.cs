using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The write rules the user's own database does not enforce, beside the lookup that answers
/// "is there such a place" while one is being typed. Enforced through <see cref="IPlaceStore"/>,
/// so the page asks one service rather than scattering the rules across things.
///
/// <para><b>Guidance only.</b> When the directory knows nothing of a place, the place is saved
/// anyway as typed.</para>
///
/// <para>The directory is used to find which place a code stands for, which is what fills the
/// name and the country left empty. Both directories are optional, so without one the form
/// still works on whatever was typed.</para>
/// </summary>
public sealed class PlaceService(IPlaceStore places, ILocodeDirectory? directory = null, ICountryDirectory? countries = null) {
    private readonly IPlaceStore _places = places
        ?? throw new ArgumentNullException(nameof(places));
    private readonly ILocodeDirectory? directory = directory;
    private readonly ICountryDirectory? countries = countries;

    /// <summary>Every place they have saved, for the page.</summary>
    public Task<IReadOnlyList<Place>> ListAsync(CancellationToken ct = default)
        => _places.ListAsync(ct);

    /// <summary>One saved place, or <see langword="null"/>.</summary>
    public Task<Place?> GetAsync(string locode, CancellationToken ct = default)
        => _places.GetAsync(Normalise(locode), ct);

    /// <summary>
    /// Places that match a word, for the picker. Going through this rather than the directory
    /// is what puts the page one seam away from it.
    ///
    /// Answers empty when there is no directory bound.
    /// </summary>
    public Task<IReadOnlyList<LocodeEntry>> SearchReferenceAsync(string? text, int limit = 20, CancellationToken ct = default)
        => directory is null ? Task.FromResult<IReadOnlyList<LocodeEntry>>([]) : directory.SearchAsync(text, limit, ct);

    /// <summary>The countries of the world, for the country box. Empty only when none are bound.</summary>
    public Task<IReadOnlyList<IsoCountry>> CountryChoicesAsync(CancellationToken ct = default)
        => countries is null ? Task.FromResult<IReadOnlyList<IsoCountry>>([]) : countries.ListAsync(ct);

    /// <summary>Reference places, one page of them. Empty when there is no directory bound.</summary>
    public Task<LocodePage> ListReferenceAsync(LocodeQuery query, int skip, int take, CancellationToken ct = default)
        => directory is null ? Task.FromResult(LocodePage.Empty) : directory.ListAsync(query, skip, take, ct);

    /// <summary>
    /// The catalogue tab: the user's own places first, then reference places for the rest of the page.
    ///
    /// <c>text</c> narrows by the start of the code or the name and may be empty; <c>country</c>
    /// only narrows when it is a two-letter code, and anything else is ignored. The user's own
    /// places are left out of the reference part, so none is offered twice.
    /// </summary>
    public async Task<PlaceCataloguePage> CatalogueAsync(
        string? text, string? country, LocodeKind kind, int skip, int take,
        string? firstCountry = null, CancellationToken ct = default) {
        var term = text?.Trim() ?? "";
        var upper = country?.Trim().ToUpperInvariant();
        // Only a value of exactly two letters after trimming and upper-casing narrows the results.
        // " de " becomes "DE", while "DEU" or "" gives null and does not filter.
        var only = upper is { Length: 2 } ? upper : null;

        // A timeout reaches the page as LocodeDirectoryUnavailableException rather than as an
        // empty list of saved places.
        var all = await CataloguePlacesAsync(ct).ConfigureAwait(false);
        var mine = all
            .Where(p => term.Length == 0 || p.Locode.StartsWith(term, StringComparison.OrdinalIgnoreCase)
                || p.Name.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            .Where(p => only is null || Normalise(p.Locode).StartsWith(only, StringComparison.Ordinal))
            .Where(p => kind switch {
                LocodeKind.Seaports => p.Kind == PlaceKind.Seaport,
                LocodeKind.RailTerminals => p.Kind == PlaceKind.RailTerminal,
                LocodeKind.InlandDepots => p.Kind == PlaceKind.InlandDepot,
                _ => true
            })
            .OrderBy(p => Normalise(p.Locode), StringComparer.Ordinal)
            .Select(p => {
                var locode = Normalise(p.Locode);
                var name = p.Name;
                var nation = CountryOf(p);
                // A saved place holds only a kind, so the functions are derived from that kind.
                LocodeFunctions functions = FunctionsOf(p.Kind);
                return new CatalogueRow(new LocodeEntry(locode, name, nation, null, null, null, functions), true);
            })
            .ToList();

        // Everything on your list, whatever the filters leave of it.
        var inYourList = all.Count;

        // Saved rows are paged first. With 12 matches, skip 10 and take 20, this page holds saved
        // rows 10 and 11.
        var rows = new List<CatalogueRow>(mine.Skip(skip).Take(take));
        // The codes of the saved matches go into the query so the directory leaves them out, and
        // no place appears in both parts.
        var query = new LocodeQuery(term, firstCountry, only, kind,
            [.. mine.Select(r => r.Entry.Locode)]);
        // The rest of the page comes from the reference directory.
        var wanted = take - rows.Count;
        // The reference offset counts only rows past the saved ones. With 12 saved matches, skip
        // 30 gives 18. While the page still starts inside the saved rows, it gives 0.
        var already = Math.Max(0, skip - mine.Count);
        // A page already full of saved rows still asks for 0 reference rows, so the directory's
        // Total is known for the count.
        var fetched = await ListReferenceAsync(query, already, wanted > 0 ? wanted : 0, ct).ConfigureAwait(false);
        rows.AddRange(fetched.Entries.Select(e => new CatalogueRow(e, false)));

        // The total counts filtered saved places plus the reference remainder. The third value
        // counts every saved place, whatever the filters leave.
        return new PlaceCataloguePage(rows, mine.Count + fetched.Total, inYourList);
    }

    // The user's own places for the catalogue. Going through here is what makes "nothing saved"
    // and "the database timed out" different answers rather than one empty one.
    private async Task<IReadOnlyList<Place>> CataloguePlacesAsync(CancellationToken ct) {
        try {
            return await _places.ListAsync(ct).ConfigureAwait(false);
        } catch (TimeoutException cause) {
            throw new LocodeDirectoryUnavailableException(cause);
        }
    }

    // A saved place keeps its kind rather than its functions, so this recovers the functions
    // that kind stands for.
    private static LocodeFunctions FunctionsOf(PlaceKind kind) => kind switch {
        PlaceKind.Seaport => LocodeFunctions.Port,
        PlaceKind.RailTerminal => LocodeFunctions.Rail,
        PlaceKind.InlandDepot => LocodeFunctions.Multimodal,
        _ => LocodeFunctions.None
    };

    // The LOCODE's own first two letters, or the saved country when the code is too short.
    private static string? CountryOf(Place place) {
        var normal = Normalise(place.Locode);
        // With two or more characters, the country comes from the code, and a different saved
        // Country is ignored. Only shorter codes fall back to the saved country.
        return normal.Length >= 2 ? normal[..2] : place.Country;
    }

    /// <summary>
    /// Where to drop the hub on the map the first time it opens: the country most of the user's
    /// saved places are in by the first two letters of their LOCODE, ties going to the
    /// alphabetically first.
    ///
    /// Null when they have none of those places, so the map falls back to the world.
    /// </summary>
    public async Task<string?> HomeCountryAsync(CancellationToken ct = default) {
        var all = await CataloguePlacesAsync(ct).ConfigureAwait(false);
        return all
            .Select(p => Normalise(p.Locode))
            .Where(c => c.Length >= 2 && char.IsAsciiLetter(c[0]) && char.IsAsciiLetter(c[1]))
            .Select(c => c[..2])
            .GroupBy(c => c, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Saves a place they are adding, under its normalised code, with a name or country left
    /// empty filled from the directory when it knows the place.
    /// </summary>
    public async Task<PlaceSaved> SaveAsync(Place place, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(place);
        var locode = Normalise(place.Locode);
        // A missing code returns the message without any lookup or write.
        if (locode.Length == 0) return new PlaceSaved(null, CodeRequired);

        // A directory that says nothing is the same as no directory: there is nothing to
        // fill from, so the place as typed is saved.
        var entry = directory is null ? null : await directory.FindAsync(locode, ct).ConfigureAwait(false);

        // The with-expression keeps every field of the typed place except these three. Name and
        // country are trimmed when typed, or taken from the directory when left blank.
        var stored = place with {
            Locode = locode,
            Name = Fill(place.Name, entry?.Name),
            Country = Fill(place.Country, entry?.Country),
        };
        await _places.SaveAsync(stored, ct).ConfigureAwait(false);
        // The directory entry is returned alongside the saved place even when it filled nothing,
        // and it is null when there was no match or no directory.
        return new PlaceSaved(stored, ReferenceEntry: entry);
    }

    /// <summary>
    /// The reference places they have ticked, written one at a time, and each place added
    /// comes back as saved.
    ///
    /// An empty list is an empty list, not an error. A pick without a code, a place already on
    /// the user's list, and a code ticked twice are skipped rather than saved again.
    /// </summary>
    public async Task<IReadOnlyList<Place>> AddFromCatalogueAsync(IEnumerable<LocodeEntry> picks, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(picks);

        var existing = await _places.ListAsync(ct).ConfigureAwait(false);
        // Saved codes are normalised so that they compare equal to normalised pick codes.
        var taken = existing.Select(p => Place.NormaliseLocode(p.Locode)).ToHashSet(StringComparer.Ordinal);

        var added = new List<Place>();
        foreach (var entry in picks) {
            var locode = Normalise(entry.Locode);
            // HashSet.Add returns false for a code already saved or already added in this batch,
            // so a code ticked twice is written once.
            if (locode.Length == 0 || !taken.Add(locode)) continue;

            // A place taken from the catalogue gets empty strings for the two fields the entry
            // does not supply.
            var place = new Place(locode, entry.Name.Trim(), PlaceFacts.KindOf(entry.Functions), "", entry.Country.Trim(), "");
            // Writes run one at a time. A failure stops the loop, and the places written before it
            // stay saved.
            await _places.SaveAsync(place, ct).ConfigureAwait(false);
            added.Add(place);
        }
        return added;
    }

    // The rules of LOCODEs live in Place, once, so a place typed here and a place read
    // elsewhere can never disagree about what shape a code has.
    private static string Normalise(string? locode) => Place.NormaliseLocode(locode);

    // What they typed wins, and what the directory holds is only used to fill a gap left
    // open, so a name they chose by hand is never replaced by a published one.
    private static string Fill(string typed, string? published)
        => string.IsNullOrWhiteSpace(typed) ? (published ?? "") : typed.Trim();

    /// <summary>The message for a place saved without the code it is keyed on.</summary>
    public const string CodeRequired = "A place is keyed on its UN/LOCODE. Without one there is nothing to save.";
}
