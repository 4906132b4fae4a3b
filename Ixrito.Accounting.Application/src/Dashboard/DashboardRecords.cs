using System.Globalization;

namespace Ixrito.Accounting.Application.Dashboard;

/// <summary>A reporting month, named the way the book labels it: "MMM yyyy", e.g. "Mar 2025".</summary>
public sealed record AccountingPeriod(string Label)
{
    /// <summary>The label format every period carries; the book parses it back with the same format.</summary>
    public const string LabelFormat = "MMM yyyy";

    /// <summary>The period the given day falls in.</summary>
    public static AccountingPeriod For(DateOnly day) =>
        new(day.ToString(LabelFormat, CultureInfo.InvariantCulture));
}

/// <summary>Who the book is, and whether it has a chart of accounts to read yet.</summary>
public sealed record BookProfile(string Name, bool HasChart);

/// <summary>The three balances the dashboard tiles show, as at a day.</summary>
public sealed record Balances(decimal CashOnHand, decimal Receivable, decimal Payable, DateOnly AsAt);

/// <summary>Net income for one period.</summary>
public sealed record ProfitAndLoss(AccountingPeriod Period, decimal NetIncome);

/// <summary>A journal entry whose postings do not sum to zero, and by how much.</summary>
public sealed record UnbalancedEntry(string Key, decimal OutBy);

/// <summary>Money into and out of the cash accounts over one month.</summary>
public sealed record CashflowMonth(string Label, decimal In, decimal Out);

/// <summary>Where a dashboard row leads: a module, by name, and the record to open in it.</summary>
public sealed record AccountingModuleTarget(string Module, string? RecordKey);

/// <summary>One line of recent activity and where it came from.</summary>
public sealed record ActivityEntry(string Id, string When, string Description, AccountingModuleTarget Source);

/// <summary>Something in the book that needs someone's attention.</summary>
public sealed record AttentionItem(string Key, string Title, string Detail, AttentionKind Kind, AccountingModuleTarget Target);

/// <summary>Every section of the dashboard, read together.</summary>
public sealed record DashboardSnapshot(
    BookProfile Book,
    Balances Balances,
    ProfitAndLoss ProfitAndLoss,
    IReadOnlyList<UnbalancedEntry> Unbalanced,
    IReadOnlyList<AttentionItem> Attention,
    IReadOnlyList<CashflowMonth> Cashflow,
    IReadOnlyList<ActivityEntry> Activity);
