/*
 * Bundles the assembled accounting suite into one immutable record, holding the shell, each page
 * and editor, and a string-keyed map of UI elements, so callers reach every part through one
 * value. Record equality compares every member, Work included.
 */
using System.Collections.Generic;
using Ixrito.Accounting.Books;
using Ixrito.Accounting.Dashboard;
using Ixrito.Accounting.Documents;
using Ixrito.Accounting.Ledger;
using Ixrito.Accounting.Parties;
using Ixrito.Accounting.Pricing;
using Ixrito.Accounting.Settlement;
using Ixrito.Application;

namespace Ixrito.Accounting;

/// <summary>The accounting suite assembled: the shell around its scoped pages.</summary>
public sealed record AccountingApp(
    AccountingShell Shell,
    DashboardPage Dashboard,
    InvoicesPage Invoices,
    BillsPage Bills,
    ContactsPage Contacts,
    ChartOfAccountsPage ChartOfAccounts,
    OrganizationsPage Organizations,
    OrganizationEditor OrganizationEditor,
    ChargeCodesPage ChargeCodes,
    RatesPage Rates,
    JournalPage Journal,
    ReconcilePage Reconcile,
    ReportsPage Reports,
    SettingsPage Settings,
    SampleLedgersPage SampleLedgers,
    ReceivePaymentsPage ReceivePayments,
    SendPaymentsPage SendPayments,
    OffsetsPage Offsets,
    OffsetComposer OffsetComposer,
    IReadOnlyDictionary<string, UiElement> Pages)
{
    /// <summary>
    /// Each new AccountingApp gets its own PendingWork unless an object initializer supplies one. A
    /// with-expression copies this reference, so the copy and the original share the same
    /// PendingWork.
    /// </summary>
    public PendingWork Work { get; init; } = new();
}
