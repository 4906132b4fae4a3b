namespace Ixrito.Accounting.Application.Pricing;

using Ixrito.Accounting.Application.Ledger;

/// <summary>Tariff editing, and the roster the admin screens list.</summary>
public sealed class RateService(IBook book)
{
    /// <summary>
    /// Validates a new rate and saves the tariff with it added through
    /// <see cref="AddVersion"/>. The new version must start after every existing one.
    /// </summary>
    public async Task<RateOutcome> SaveNewVersionAsync(
        Tariff tariff,
        DateOnly? from,
        string rateText,
        string unit,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tariff);

        if (from is not { } start)
            return RateOutcome.Refused("Choose the date the new rate starts.");

        if (!TryParseRate(rateText, out var rate))
            return RateOutcome.Refused($"\"{rateText}\" is not a rate. Enter an amount such as 455.00.");

        // Zero passes parsing and is refused here, as is any negative amount.
        if (rate <= 0)
            return RateOutcome.Refused("A rate must be more than zero.");

        if (string.IsNullOrWhiteSpace(unit))
            return RateOutcome.Refused("Name the unit the rate is charged per, such as move or day.");

        // A start on or before the latest version's start would make two versions
        // effective on the same day, so it is refused.
        if (tariff.Versions.Count > 0)
        {
            // The latest start is the maximum over all versions, so the order the versions are
            // stored in does not matter here.
            var latestStart = tariff.Versions.Max(v => v.EffectiveFrom);
            if (start <= latestStart)
                return RateOutcome.Refused(
                    $"A new version must start after {latestStart:d MMM yyyy}, when the latest one starts.");
        }

        // The unit is trimmed before saving; the rate is kept exactly as it was parsed.
        return RateOutcome.Of(await book.SaveTariffAsync(AddVersion(tariff, start, rate, unit.Trim()), ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Gives the open version its last day and saves the tariff.
    /// </summary>
    public async Task<RateOutcome> EndDateAsync(
        Tariff tariff,
        DateOnly? on,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tariff);

        if (on is not { } end)
            return RateOutcome.Refused("Choose the last day the rate applies.");

        // Only the first version with no end date is ended, even if more than one is open.
        var open = tariff.Versions.FirstOrDefault(v => v.EffectiveTo is null);
        if (open is null)
            return RateOutcome.Refused("No version is open, so there is nothing to end.");

        // Ending on the start day is allowed, which leaves a version that runs for a single day.
        if (end < open.EffectiveFrom)
            return RateOutcome.Refused(
                $"An end date cannot be before the version starts, on {open.EffectiveFrom:d MMM yyyy}.");

        var tariff2 = tariff with
        {
            Versions = [.. tariff.Versions.Select(v =>
                ReferenceEquals(v, open) ? v with { EffectiveTo = end } : v)],
        };

        return RateOutcome.Of(await book.SaveTariffAsync(tariff2, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Reads what the user typed as a rate, first without group separators in the current
    /// culture, then in the invariant culture, and only then with
    /// <see cref="System.Globalization.NumberStyles.Number"/> in each of them in the same order.
    /// </summary>
    public static bool TryParseRate(string? text, out decimal rate) =>
        decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture, out rate)
        || decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out rate)
        || decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out rate)
        || decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out rate);

    /// <summary>
    /// The tariff roster: everything when the query is "", otherwise the tariffs whose
    /// code, name or organization name contains it.
    /// </summary>
    public async Task<IReadOnlyList<Tariff>> RosterAsync(string query, CancellationToken ct = default)
    {
        var roster = await book.TariffsAsync(ct).ConfigureAwait(false);
        return query.Length == 0
            ? roster
            : [.. roster.Where(t =>
                t.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (t.OrganizationName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))];
    }

    /// <summary>
    /// Adds a version: an open version that starts earlier is ended the day before the
    /// new one begins, and the versions are listed newest first.
    /// </summary>
    public static Tariff AddVersion(Tariff tariff, DateOnly from, decimal rate, string unit)
    {
        // An open version starting on or after the new date is left open. SaveNewVersionAsync
        // refuses such dates, but a direct caller of AddVersion can leave two versions open.
        var versions = tariff.Versions
            .Select(v => v.EffectiveTo is null && v.EffectiveFrom < from
                ? v with { EffectiveTo = from.AddDays(-1) }
                : v)
            .ToList();

        versions.Add(new TariffVersion(from, null, rate, unit));

        return tariff with
        {
            Versions = [.. versions.OrderByDescending(v => v.EffectiveFrom)],
        };
    }
}
