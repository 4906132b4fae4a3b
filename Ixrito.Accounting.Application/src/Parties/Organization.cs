namespace Ixrito.Accounting.Application.Parties;

/// <summary>A company/organization party. Id is an opaque string.</summary>
/// <remarks>Trading name, tax id and contact details are plain optional properties that default
/// to empty strings.</remarks>
/// <param name="Id">Opaque string id.</param>
/// <param name="Name">The party's name.</param>
/// <param name="Status">The party's status.</param>
public record Organization(
    string Id,
    string Name,
    PartyStatus Status)
{
    public Address Address { get; init; } = new Address();

    /// <summary>
    /// An empty role list makes BalanceFor and TotalOutstanding return zero and ArchiveRule return
    /// null, so archiving is allowed. If two roles share a kind, BalanceFor reads only the first,
    /// while the sum and the archive message count both.
    /// </summary>
    public IReadOnlyList<PartyRole> Roles { get; init; } = [];

    /// <summary>
    /// Declared nullable but defaults to empty, so null appears only when a caller sets it; the
    /// same holds for the next three properties.
    /// </summary>
    public string? TradingName { get; init; } = "";

    public string? TaxId { get; init; } = "";

    public string? Phone { get; init; } = "";

    public string? Email { get; init; } = "";

    /// <summary>The outstanding balance for one role; a missing role → zero.</summary>
    /// <param name="kind">Which register balance to read.</param>
    /// <returns>The balance for <paramref name="kind"/>, or zero when the party holds no such role.</returns>
    public decimal BalanceFor(PartyRoleKind kind) =>
        this.Roles.FirstOrDefault(r => r.Kind == kind)?.Balance ?? 0m;

    /// <summary>Sum of <em>absolute</em> balances across every role — a consolidated "this party
    /// owes or is owed <c>TotalOutstanding</c>" figure.</summary>
    public decimal TotalOutstanding => this.Roles.Sum(r => Math.Abs(r.Balance));

    /// <summary>Archive (hide) rule for a party: every role's balance must be zero before the party
    /// is archived. Any non-zero balance returns a settlement-first message (enumerating the offending
    /// roles); a fully-settled party returns null (hide allowed).</summary>
    public string? ArchiveRule =>
        this.Roles.Where(r => r.Balance != 0m).ToArray() is { Length: > 0 } unsettled
            ? "Settle the balance first: " + string.Join(", ", unsettled.Select(r => $"{r.Kind} {r.Balance:N2}"))
            : null;
}
