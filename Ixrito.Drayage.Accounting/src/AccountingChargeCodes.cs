/*
 * Adapts Accounting's charge-code service to drayage's directory: LiveAsync reads the whole roster
 * (empty filter) and drops retired codes, while ByIdsAsync keeps retired ones, and both map each
 * code through Summary.
 */
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Accounting;

/// <summary>The drayage charge-code directory over Accounting's charge codes.</summary>
public sealed class AccountingChargeCodes(ChargeCodeService codes) : IChargeCodeDirectory
{
    /// <summary>The codes not retired.</summary>
    public async Task<IReadOnlyList<ChargeCodeSummary>> LiveAsync(CancellationToken ct = default) =>
        [.. (await codes.RosterAsync("", ct).ConfigureAwait(false)).Where(c => !c.IsRetired).Select(Summary)];

    /// <summary>The named codes, retired ones included.</summary>
    public async Task<IReadOnlyList<ChargeCodeSummary>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default) =>
        [.. (await codes.ByIdsAsync(ids, ct).ConfigureAwait(false)).Select(Summary)];

    /// <summary>
    /// A code with no income or expense account gets an empty string there, so those two summary
    /// fields are never null.
    /// </summary>
    private static ChargeCodeSummary Summary(ChargeCode c) =>
        new(c.Id, c.Code, c.Name, c.IsRetired, c.IncomeAccount ?? "", c.ExpenseAccount ?? "");
}
