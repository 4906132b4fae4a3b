using System.Globalization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Tariffs (national charters, book IX) and rate lines (book IX Art. 4, RF-06).
/// </summary>
/// <remarks>
/// <para>
/// Human ids come from <see cref="ITariffStore.NextReferenceAsync"/>, which is the store's, because a database sequence cannot be asked
/// for the next one before it is used [CER §3.4].
/// </para>
/// <para>
/// Board party is <b>informational only</b> (RF-06 part B). The service passes the id through verbatim and never asks accounting to
/// judge it.
/// </para>
/// </remarks>
public sealed class TariffService
{
    public const string DirectionRequired = "A tariff needs its direction — income or cost — before it can be saved.";
    public const string NoTariff = "That tariff does not exist.";

    public static string StandardTaken(Tariff other)
        => $"{other.Id} is already the standard {other.Direction.ToString().ToLowerInvariant()} tariff for {other.Market}. Close its range first.";

    public static string RatesOnIt(int rates) => rates.ToString(CultureInfo.InvariantCulture) + " rates are on this tariff. Archive it instead.";

    public static string MoveRefused(TariffStatus from, TariffStatus to) => $"A {from} tariff cannot move to {to}.";

    /// <summary>The human id for a sequence number: <c>T-0001</c>.</summary>
    public static string Format(long n) => "T-" + n.ToString("0000", CultureInfo.InvariantCulture);

    /// <summary>The highest sequence number among the ids; anything not shaped <c>T-n</c> counts as zero.</summary>
    public static long Highest(IEnumerable<string> ids)
        => ids
            .Select(id => id.StartsWith("T-", StringComparison.Ordinal)
                && long.TryParse(id.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out long n) ? n : 0L)
            .DefaultIfEmpty(0L)
            .Max();

    /// <summary>Where a tariff may move next (RF-06).</summary>
    public static IReadOnlyDictionary<TariffStatus, IReadOnlyList<TariffStatus>> Moves { get; } =
        new Dictionary<TariffStatus, IReadOnlyList<TariffStatus>>
        {
            [TariffStatus.Draft] = [TariffStatus.Active],
            [TariffStatus.Active] = [TariffStatus.Superseded, TariffStatus.Archived],
            [TariffStatus.Superseded] = [TariffStatus.Archived],
            [TariffStatus.Archived] = [],
        };

    private readonly ITariffStore _tariffs;
    private readonly IRateStore _rates;
    private readonly IOrganizationDirectory? _organizations;
    private readonly IPlaceStore? _places;
    private readonly RateService? _rateNames;
    private readonly TimeProvider _clock;

    public TariffService(
        ITariffStore tariffs, IRateStore rates,
        IOrganizationDirectory? organizations = null, IPlaceStore? places = null,
        TimeProvider? clock = null, RateService? rateNames = null)
    {
        _tariffs = tariffs;
        _rates = rates;
        _organizations = organizations;
        _places = places;
        _rateNames = rateNames;
        // Defaults to the system clock; tests can pass their own TimeProvider to fix ChangedAt.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Every tariff with its rate lines and the board's friendly name. A rate's endpoints are named by areas when that is composed,
    /// and by their own reference otherwise.
    /// </summary>
    public async Task<IReadOnlyList<TariffRow>> ListAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Tariff> all = await _tariffs.ListAsync(ct).ConfigureAwait(false);
        // Without a RateService, each endpoint is labelled by its own Ref.
        Func<RateEndpoint, string> label = _rateNames is null ? endpoint => endpoint.Ref : await _rateNames.LabelsAsync(ct).ConfigureAwait(false);
        IReadOnlyList<Rate> everything = await _rates.ListAsync(ct).ConfigureAwait(false);

        // Sorting before grouping keeps each tariff's lines in ordinal id order, because GroupBy
        // preserves source order within each group.
        Dictionary<string, IReadOnlyList<TariffRateLine>> lines = everything
            .OrderBy(r => r.Id, StringComparer.Ordinal)
            .GroupBy(r => r.TariffId, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                IReadOnlyList<TariffRateLine> (g) => [.. g.Select(r => new TariffRateLine(r, Pair(r, label)))],
                StringComparer.Ordinal);

        // Only non-null party ids are looked up, so standards add nothing to the query.
        Dictionary<string, string> names = await NamesAsync(all.Select(t => t.PartyOrganizationId).OfType<string>(), ct).ConfigureAwait(false);

        return all
            .OrderBy(t => t.Id, StringComparer.Ordinal)
            .Select(t => new TariffRow(t, t.IsStandard ? "— tenant standard" : names.GetValueOrDefault(t.PartyOrganizationId!, t.PartyOrganizationId!), lines.GetValueOrDefault(t.Id) ?? []))
            .ToArray();
    }

    /// <summary>Endpoints as they read on a saved line: the label for each end, or a dash where there is none (BR-16).</summary>
    public static string Pair(Rate rate, Func<RateEndpoint, string> label)
        => (rate.Origin is null ? "—" : label(rate.Origin)) + " → " + (rate.Destination is null ? "—" : label(rate.Destination));

    /// <summary>The rates priced under one tariff, in id order.</summary>
    public async Task<IReadOnlyList<Rate>> RatesOnAsync(string tariffId, CancellationToken ct = default)
        => (await _rates.ListAsync(ct).ConfigureAwait(false))
            .Where(r => r.TariffId == tariffId)
            .OrderBy(r => r.Id, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Creates or updates a tariff. Ids are <c>T-0001</c>, handed out by the store.
    /// </summary>
    public async Task<TariffSaved> SaveAsync(TariffDraft draft, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.Direction is not { } direction)
        {
            return Fail(DirectionRequired);
        }

        // On create, draft.Id is ignored and no lookup happens; the id always comes from the store
        // below.
        Tariff? current = create || string.IsNullOrEmpty(draft.Id) ? null : await _tariffs.GetAsync(draft.Id, ct).ConfigureAwait(false);
        if (!create && current is null)
        {
            return Fail(NoTariff);
        }

        var tariff = new Tariff(
            current?.Id ?? string.Empty,
            current?.Direction ?? direction,
            string.IsNullOrWhiteSpace(draft.PartyOrganizationId) ? null : draft.PartyOrganizationId,
            draft.Market?.Trim() ?? "",
            draft.Note?.Trim() ?? "",
            draft.From,
            draft.To,
            current?.Status ?? TariffStatus.Draft,
            _clock.GetUtcNow());

        // Because a new tariff is a Draft, this check can only refuse an update to a tariff that
        // is already Active.
        string? clash = await StandardClashAsync(tariff, ct).ConfigureAwait(false);
        if (clash is not null)
        {
            return Fail(clash);
        }

        // a create writes the reference the same instant it writes the row (CER §3.4); the number the store hands back is what the
        // change log names. A second operator reading the same next number ends in a conflict, which starts again rather than
        // losing their edit; four collisions means the store is not sequenced and the error is not theirs to spin on.
        if (!create)
        {
            await _tariffs.SaveAsync(tariff, false, ct).ConfigureAwait(false);
            return new TariffSaved(tariff, Refusal: null);
        }

        for (int attempt = 0; ; attempt++)
        {
            // A fresh reference is drawn on every pass, so a retry never resends the number that
            // just collided.
            Tariff withId = tariff with { Id = await _tariffs.NextReferenceAsync(ct).ConfigureAwait(false) };

            try
            {
                await _tariffs.SaveAsync(withId, true, ct).ConfigureAwait(false);
                return new TariffSaved(withId, Refusal: null);
            }
            catch (TariffIdTakenException) when (attempt < MaxReferenceAttempts)
            {
                // another operator took the number this one read — start again with the next
            }
        }
    }

    /// <summary>
    /// With a limit of 3, attempts 0 to 2 swallow a TariffIdTakenException and attempt 3 lets it
    /// propagate, so a create tries four references before giving up.
    /// </summary>
    private const int MaxReferenceAttempts = 3;

    private static TariffSaved Fail(string error) => new(null, error);

    /// <summary>Moves a tariff along its own line; one that would leave the market with two active standards is refused (RF-06/RF-09).</summary>
    public async Task<TariffSaved> MoveAsync(string id, TariffStatus to, CancellationToken ct = default)
    {
        Tariff? tariff = await _tariffs.GetAsync(id, ct).ConfigureAwait(false);
        if (tariff is null)
        {
            return Fail(NoTariff);
        }

        if (!Moves[tariff.Status].Contains(to))
        {
            return Fail(MoveRefused(tariff.Status, to));
        }

        Tariff moved = tariff with { Status = to, ChangedAt = _clock.GetUtcNow() };
        // The clash is judged on the moved copy, because StandardClashAsync returns null for
        // anything not Active; moves to other statuses never clash.
        string? clash = to == TariffStatus.Active ? await StandardClashAsync(moved, ct).ConfigureAwait(false) : null;
        if (clash is not null)
        {
            return Fail(clash);
        }

        await _tariffs.SaveAsync(moved, false, ct).ConfigureAwait(false);
        return new TariffSaved(moved, Refusal: null);
    }

    /// <summary>Removes a tariff that has nothing priced under it (RF-06, DC-3, BR-27); otherwise says how many rates are on it.</summary>
    public async Task<string?> DeleteAsync(string id, CancellationToken ct = default)
    {
        // The count covers every rate whose TariffId matches, whatever its state; a single one
        // blocks the delete.
        int rates = (await _rates.ListAsync(ct).ConfigureAwait(false)).Count(r => r.TariffId == id);
        if (rates > 0)
        {
            return RatesOnIt(rates);
        }

        // A missing id is not reported here; the outcome is up to the store.
        await _tariffs.DeleteAsync(id, ct).ConfigureAwait(false);
        return null;
    }

    private async Task<string?> StandardClashAsync(Tariff tariff, CancellationToken ct)
    {
        // Only an active standard can collide. Another tariff clashes when it has the same
        // direction and its market matches ignoring case, so "Rotterdam" and "ROTTERDAM" count as
        // one market.
        if (!tariff.IsStandard || tariff.Status != TariffStatus.Active)
        {
            return null;
        }

        Tariff? other = (await _tariffs.ListAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(t => t.Id != tariff.Id && t.IsStandard && t.Status == TariffStatus.Active
                && t.Direction == tariff.Direction && string.Equals(t.Market, tariff.Market, StringComparison.OrdinalIgnoreCase));

        return other is null ? null : StandardTaken(other);
    }

    /// <summary>
    /// Boards for the editor's picker: only those that can bill for the direction (RF-06 part B). The roster decides.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationSummary>> PartyChoicesAsync(TariffDirection direction, CancellationToken ct = default)
    {
        if (_organizations is null)
        {
            return [];
        }

        // Income tariffs offer customers, and every other direction offers vendors.
        OrganizationRole role = direction == TariffDirection.Income ? OrganizationRole.Customer : OrganizationRole.Vendor;
        try
        {
            return [.. (await _organizations.AllAsync(ct).ConfigureAwait(false)).Where(o => o.Roles.Contains(role))];
        }
        catch (AccountingNotComposedException)
        {
            return [];
        }
    }

    /// <summary>The places a standard may be for — seaports only (RF-07).</summary>
    public async Task<IReadOnlyList<Place>> MarketChoicesAsync(CancellationToken ct = default)
        => _places is null
            ? []
            : [.. (await _places.ListAsync(ct).ConfigureAwait(false)).Where(p => p.Kind == PlaceKind.Seaport)];

    private async Task<Dictionary<string, string>> NamesAsync(IEnumerable<string> ids, CancellationToken ct)
    {
        // Duplicates are removed first, so each party is requested once however many tariffs share
        // it.
        List<string> ordered = [.. ids.Distinct(StringComparer.Ordinal)];
        if (_organizations is null || ordered.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            return (await _organizations.ByIdsAsync(ordered, ct).ConfigureAwait(false))
                .ToDictionary(o => o.Id, o => o.TradingName ?? o.Name, StringComparer.Ordinal);
        }
        catch (AccountingNotComposedException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
