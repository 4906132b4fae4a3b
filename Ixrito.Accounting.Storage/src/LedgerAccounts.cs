using Ixrito.Accounting.Application.Ledger;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The ledger's cash, receivable and payable account codes; the receivable and payable
/// control accounts come from one place rather than being stored.
/// </summary>
public static class LedgerAccounts
{
    public static IReadOnlySet<string> Cash { get; } = new HashSet<string> { "1-1100" };

    public static IReadOnlySet<string> Receivable { get; } = new HashSet<string> { "1-1200" };

    public static IReadOnlySet<string> Payable { get; } = new HashSet<string> { "2-2000" };

    /// <summary>
    /// Each set holds exactly one code, so First always returns that code.
    /// </summary>
    public static string ReceivableControl => Receivable.First();

    public static string PayableControl => Payable.First();
}
