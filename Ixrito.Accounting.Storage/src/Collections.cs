namespace Ixrito.Accounting.Storage;

// -- Collection names. ---------------------------------------------------------------

/// <summary>Collection name constants shared with the durable-layer tests.</summary>
public static class Collections
{
    /// <summary>
    /// The ledger keeps exactly one document in this collection.
    /// </summary>
    public const string Book = "book";                           // the single LedgerDocument
    public const string Accounts = "accounts";
    public const string Organizations = "organizations";
    public const string Contacts = "contacts";
    public const string Invoices = "invoices";
    public const string Bills = "bills";
    public const string PayRuns = "payRuns";
    public const string Journal = "journal";
    public const string Reconciliations = "reconciliations";
    public const string ChargeCodes = "chargeCodes";
    /// <summary>Owned by another product, stored beside the ledger's own collections.</summary>
    public const string Tariffs = "tariffs";
    /// <summary>Operator ⇄ operation grants — owned by another product, stored beside the ledger's own collections.</summary>
    public const string Permissions = "permissions";
    /// <summary>The ledgers a starter can be chosen from — seeded once, editable afterwards like any other setting.</summary>
    public const string SampleLedgers = "sampleLedgers";
    /// <summary>Atomically-advanced numbers, per series.</summary>
    public const string Counters = "counters";
    /// <summary>Where a settlement put money — one document per allocation.</summary>
    public const string Allocations = "allocations";
    /// <summary>One document per receipt applied.</summary>
    public const string Receipts = "receipts";
    /// <summary>One document per payment applied.</summary>
    public const string Payments = "payments";
    /// <summary>One document per payable/receivable conversion.</summary>
    public const string Offsets = "offsets";
    /// <summary>Every site every organization has been issued, kept in its own collection
    /// rather than nested in the organization document, which would cap how many an
    /// organization may hold at sixteen megabytes.</summary>
    public const string OrganizationSites = "organizationSites";
}
