using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>One organisation. <exception cref="KeyNotFoundException">No such organisation.</exception></summary>
    public async Task<Organization> OrganizationAsync(string id, CancellationToken ct = default)
        => (await _organizations.Find(o => o.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No organization {id}."))
            .ToDomain();

    /// <summary>
    /// Inserts or replaces an organisation: an id belongs to a row and a caller that brings
    /// none is registering a new one.
    /// </summary>
    public async Task<Organization> SaveOrganizationAsync(
        Organization organization, CancellationToken ct = default)
    {
        // An empty id means a new organisation, with an ObjectId made here.
        var saved = organization.Id.Length > 0 ? organization : organization with { Id = ObjectId.GenerateNewId().ToString() };
        await _organizations
            .ReplaceOneAsync(
                o => o.Id == saved.Id, OrganizationDocument.From(saved),
                new ReplaceOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        return saved;
    }

    /// <summary>A set of organisations, by id, alphabetical.</summary>
    public async Task<IReadOnlyList<Organization>> OrganizationsByIdsAsync(
        IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0)
        {
            return [];
        }

        return (await _organizations
            .Find(OrganizationWrites.ByIds(ids))
            .SortBy(o => o.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();
    }

    /// <summary>
    /// Adds a role to an active organisation that lacks one of that kind, or else re-enables
    /// its disabled role of that kind.
    /// </summary>
    public async Task<bool> AddOrganizationRoleAsync(
        string organizationId, PartyRole role, CancellationToken ct = default)
    {
        // The filter admits only an active organisation that has no role of this kind, so a second
        // role of the same kind is never pushed.
        var added = await _organizations.UpdateOneAsync(
            OrganizationWrites.ActiveWithoutRole(organizationId, role.Kind),
            OrganizationWrites.PushRole(role), cancellationToken: ct).ConfigureAwait(false);
        if (added.ModifiedCount == 1)
        {
            return true;
        }

        // An organisation that had the role but switched it off: re-enable it, not add a
        // second row of the same kind.
        var reenabled = await _organizations.UpdateOneAsync(
            OrganizationWrites.ActiveWithDisabledRole(organizationId, role.Kind),
            OrganizationWrites.EnableMatchedRole(), cancellationToken: ct).ConfigureAwait(false);
        // False means the organisation is missing or inactive, or already has the role enabled.
        return reenabled.ModifiedCount == 1;
    }
}
