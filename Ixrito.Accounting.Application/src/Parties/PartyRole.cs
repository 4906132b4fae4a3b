namespace Ixrito.Accounting.Application.Parties;

/// <summary>One of the roles a party has in the ledger. A <c>PartyRole</c> is a full record,
/// not a bare <see cref="PartyRoleKind"/>, because each role carries its own balance, terms,
/// enabled flag and status. Owned by <see cref="Organization"/>.</summary>
/// <param name="Kind">Which register this role is.</param>
/// <param name="IsEnabled">Whether the role is enabled.</param>
/// <param name="Status">The role's status.</param>
/// <param name="Terms">Free-text terms (e.g. "Cash on delivery").</param>
/// <param name="Address">May reuse the party's primary address or carry its own.</param>
/// <param name="Balance">The outstanding balance of this role.</param>
public sealed record PartyRole(
    PartyRoleKind Kind,
    bool IsEnabled,
    PartyStatus Status,
    string Terms,
    Address Address,
    decimal Balance);
