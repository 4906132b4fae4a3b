
namespace Ixrito.Accounting.Application.Pricing;

/// <summary>What <c>SetRate</c> leaves behind: the tariff row, or the reason it
/// didn't, never both.</summary>
public sealed record RateOutcome(Tariff? Saved, string? Refusal)
{
    /// <summary>
    /// Refusal stays null here, so a null Refusal marks a saved tariff.
    /// </summary>
    public static RateOutcome Of(Tariff saved) => new(saved, null);
    /// <summary>
    /// Saved stays null here.
    /// </summary>
    public static RateOutcome Refused(string why) => new(null, why);
}
