/*
 * Pairs a filter with an update so that only a draft invoice, found by its number, has its
 * editable fields overwritten from an edited copy.
 */
using Ixrito.Accounting.Application;

namespace Ixrito.Accounting.Storage;

using System.Linq.Expressions;
using MongoDB.Driver;

/// <summary>
/// Filters and updates for editing invoices that are still drafts.
/// </summary>
internal static class InvoiceWrites
{
    public static FilterDefinition<InvoiceDocument> StillADraft(string number)
    {
        var by = Builders<InvoiceDocument>.Filter;
        // Both conditions must hold, so a non-draft invoice matches nothing and stays unchanged.
        return by.Eq(i => i.Number, number) & by.Eq(i => i.Status, "Draft");
    }

    /// <summary>
    /// Id, Number, Status and both link ids are not set, so they keep their stored values.
    /// </summary>
    public static UpdateDefinition<InvoiceDocument> ReplaceDraftFields(InvoiceDocument edited) =>
        Builders<InvoiceDocument>.Update
            .Set(i => i.Customer, edited.Customer)
            .Set(i => i.CustomerName, edited.CustomerName)
            .Set(i => i.Issued, edited.Issued)
            .Set(i => i.Due, edited.Due)
            .Set(i => i.Amount, edited.Amount)
            .Set(i => i.Lines, edited.Lines);
}
