using Ixrito.Accounting.Application.Parties;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

/// Pure predicate and update construction for the "at most one primary contact per
/// organization" rule.
internal static class ContactWrites
{
    /// Any contact other than the one being saved that is already primary for the
    /// organization — the contacts the exclusivity guard has to clear before saving.
    public static FilterDefinition<ContactDocument> OtherPrimaries(string organizationId, string exceptContactId)
    {
        // The Ne term keeps the contact being saved out of the match, so saving an already primary
        // contact does not clear its own flag.
        var b = Builders<ContactDocument>.Filter;
        return b.Ne(c => c.Id, exceptContactId)
             & b.ElemMatch(c => c.Links, l => l.OrganizationId == organizationId && l.IsPrimary);
    }

    /// Clears the primary flag on whichever link just matched OtherPrimaries — the first
    /// matching link only, never every link the contact has.
    public static UpdateDefinition<ContactDocument> ClearMatchedPrimary()
        => Builders<ContactDocument>.Update.Set((FieldDefinition<ContactDocument, bool>)"Links.$.IsPrimary", false);
}
