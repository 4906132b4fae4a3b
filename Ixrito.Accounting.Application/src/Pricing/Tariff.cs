namespace Ixrito.Accounting.Application.Pricing;

public sealed record ChargeCode(
    string Id, string Code, string Name, string? IncomeAccount, string? ExpenseAccount, bool IsRetired, int TariffCount);

public sealed record TariffVersion(DateOnly EffectiveFrom, DateOnly? EffectiveTo, decimal Rate, string Unit);

public sealed record Tariff(
    string Id, string Code, string Name, string? OrganizationId, string? OrganizationName,
    IReadOnlyList<TariffVersion> Versions)
{
    /// <summary>What is this charged at on a given day? The version in force then.</summary>
    public TariffVersion? On(DateOnly date) => Versions.FirstOrDefault(v =>
        v.EffectiveFrom <= date && (v.EffectiveTo is null || v.EffectiveTo >= date));

    /// <summary>The amount the next service of this kind will carry: the current rate,
    /// and where from.</summary>
    public string Provenance(DateOnly date)
    {
        // Both dates of a version are inclusive and a missing end date never expires; where
        // versions overlap, the first in list order wins.
        var current = On(date);
        if (current is null) return "No tariff is in force on this date.";
        var source = OrganizationName is null ? "the standard tariff" : $"{OrganizationName}'s tariff";
        var until = current.EffectiveTo is { } to ? $" until {to:d MMM yyyy}" : "";
        // The number and date formats follow the current culture; a rate of 12.5 prints as 12.50.
        return $"{current.Rate:N2} per {current.Unit} from {source}, effective {current.EffectiveFrom:d MMM yyyy}{until}.";
    }
}

/// <summary>
/// Each factory sets exactly one of the two values.
/// </summary>
public sealed record ChargeCodeOutcome(ChargeCode? Saved, string? Refusal)
{
    public static ChargeCodeOutcome Of(ChargeCode saved) => new(saved, null);
    public static ChargeCodeOutcome Refused(string why) => new(null, why);
}
