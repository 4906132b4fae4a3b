
namespace Ixrito.Accounting.Application.Ledger;

/// <summary>
/// One row of the chart of accounts with its balance.
/// </summary>
public sealed record Account(
    string Code,
    string Name,
    AccountKind Kind,
    string ParentCode,
    decimal Balance,
    int EntryCount,
    bool IsArchived)
{
    /// <summary>True when no posted entries reference this account.</summary>
    public bool CanDelete => EntryCount == 0;

    /// <summary>The delete rule text, or null when the account can be removed.</summary>
    public string? DeleteRule => CanDelete ? null : $"{EntryCount} entries post to this account. Archive it instead.";
}
