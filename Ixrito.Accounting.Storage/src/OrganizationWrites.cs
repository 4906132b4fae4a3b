using Ixrito.Accounting.Application.Parties;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

/// <summary>Writes against the organizations collection: the ops seeding, the admin's enable.</summary>
internal static class OrganizationWrites
{
    /// <summary>The organizations whose ids are among those given.</summary>
    public static FilterDefinition<OrganizationDocument> ByIds(IEnumerable<string> ids) => Builders<OrganizationDocument>.Filter.In(o => o.Id, ids);

    /// <summary>An organization that exists, is live, and does not yet carry the role.</summary>
    public static FilterDefinition<OrganizationDocument> ActiveWithoutRole(string organizationId, PartyRoleKind kind)
    {
        // Matching on status and the absence of the role in one filter lets a single update be a
        // no-op, rather than a duplicate push, when the role is already there or the organization
        // is not active.
        var f = Builders<OrganizationDocument>.Filter;
        return f.Eq(o => o.Id, organizationId) & f.Eq(o => o.Status, "Active") & f.Not(f.ElemMatch(o => o.Roles, r => r.Kind == kind.ToString()));
    }
    /// <summary>
    /// Only safe behind ActiveWithoutRole; pushed without it, the same kind can land twice in
    /// Roles.
    /// </summary>
    public static UpdateDefinition<OrganizationDocument> PushRole(PartyRole role) => Builders<OrganizationDocument>.Update.Push(o => o.Roles, PartyRoleDocument.From(role));

    /// <summary>An organization that exists, is live, and carries the role switched off.</summary>
    public static FilterDefinition<OrganizationDocument> ActiveWithDisabledRole(string organizationId, PartyRoleKind kind)
    {
        var f = Builders<OrganizationDocument>.Filter;
        // The element match is what binds the positional operator in EnableMatchedRole to the
        // disabled role of this kind.
        return f.Eq(o => o.Id, organizationId) & f.Eq(o => o.Status, "Active") & f.ElemMatch(o => o.Roles, r => r.Kind == kind.ToString() && !r.IsEnabled);
    }
    /// <summary>
    /// "Roles.$" updates only the first array element matched by the filter's element match, so
    /// this update needs ActiveWithDisabledRole or another filter that matches into Roles.
    /// </summary>
    public static UpdateDefinition<OrganizationDocument> EnableMatchedRole() => Builders<OrganizationDocument>.Update.Set("Roles.$.IsEnabled", true).Set("Roles.$.Status", "Active");

    /// <summary>The contacts linked to one organization through any of their links.</summary>
    public static FilterDefinition<ContactDocument> ContactsLinkedTo(string organizationId) => Builders<ContactDocument>.Filter.ElemMatch(c => c.Links, l => l.OrganizationId == organizationId);
}
