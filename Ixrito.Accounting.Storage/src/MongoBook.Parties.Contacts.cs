using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>
    /// Every person with the organisations they act for — the links come with each contact,
    /// in one query.
    /// </summary>
    public async Task<IReadOnlyList<ContactDetail>> ContactsWithLinksAsync(CancellationToken ct = default)
    {
        var contacts = await _contacts
            .Find(Builders<ContactDocument>.Filter.Empty)
            .SortBy(c => c.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Links are stored inside each contact document, so reading the contacts brings their
        // links with them.
        return contacts.Select(d => new ContactDetail(
                d.ToDomain(), d.Links.Select(l => l.ToDomain()).ToList())).ToList();
    }

    /// <summary>An organisation's own people, for the detail page's panel.</summary>
    public async Task<IReadOnlyList<ContactDetail>> ContactsForOrganizationAsync(
        string organizationId, CancellationToken ct = default)
        => (await _contacts
            .Find(OrganizationWrites.ContactsLinkedTo(organizationId))
            .SortBy(c => c.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => new ContactDetail(
                d.ToDomain(), d.Links.Select(l => l.ToDomain()).ToList())).ToList();

    /// <summary>Contacts in scope for this book. A fresh book has none.</summary>
    public async Task<IReadOnlyList<Contact>> ContactsAsync(CancellationToken ct = default)
        => (await _contacts
            .Find(Builders<ContactDocument>.Filter.Empty)
            .SortBy(c => c.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>One contact with its organisation links.</summary>
    public async Task<ContactDetail> ContactAsync(string id, CancellationToken ct = default)
    {
        var doc = await _contacts.Find(c => c.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException($"No contact {id}.");
        var contact = doc.ToDomain();
        var links = doc.Links.Select(l => l.ToDomain()).ToList();
        return new ContactDetail(contact, links);
    }

    /// <summary>
    /// Inserts or replaces a contact, giving a new one an id. The links always come from the
    /// caller here, so the page decides who is linked.
    /// </summary>
    public async Task<ContactDetail> SaveContactAsync(
        Contact contact, IReadOnlyList<ContactLink> links, CancellationToken ct = default)
    {
        // An empty id means a new contact, and it gets an id before the upsert.
        var saved = contact.Id.Length > 0 ? contact : contact with { Id = ObjectId.GenerateNewId().ToString() };
        await _contacts
            .ReplaceOneAsync(
                c => c.Id == saved.Id, ContactDocument.From(saved, links),
                new ReplaceOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        // ActsForCount is taken from the links just saved, not read back from the database.
        return new ContactDetail(saved with { ActsForCount = links.Count }, links);
    }

    /// <summary>
    /// Removes the primary flag from every other person primary for that organisation. Done
    /// before a contact with the flag is saved, so only one stays primary.
    /// </summary>
    public Task DemotePrimaryContactsAsync(
        string organizationId, string? exceptContactId, CancellationToken ct = default)
        => _contacts.UpdateManyAsync(
            ContactWrites.OtherPrimaries(organizationId, exceptContactId),
            ContactWrites.ClearMatchedPrimary(), cancellationToken: ct);

    /// <summary>Archives a contact instead of deleting it.</summary>
    public Task ArchiveContactAsync(string id, CancellationToken ct = default)
        => _contacts.UpdateOneAsync(
            c => c.Id == id, Builders<ContactDocument>.Update.Set(c => c.IsArchived, true), cancellationToken: ct);

    // --- Locations ---------------------------------------------------------------------

    /// <summary>
    /// One organisation's locations. The filter is exactly what the index on the organisation
    /// covers.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationSite>> OrganizationSitesAsync(
        string organizationId, CancellationToken ct = default)
        => (await _sites
            .Find(x => x.OrganizationId == organizationId)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>A set of locations, by id, for the detail pages that need a resource's names.</summary>
    public async Task<IReadOnlyList<OrganizationSite>> OrganizationSitesByIdsAsync(
        IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => (await _sites
            .Find(Builders<SiteDocument>.Filter.In(x => x.Id, ids))
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>
    /// Inserts or replaces a location; a location that brings no id is given a fresh one.
    /// </summary>
    public async Task<OrganizationSite> SaveOrganizationSiteAsync(
        OrganizationSite site, CancellationToken ct = default)
    {
        // An empty id means a new site; the upsert inserts it under the id it is given here.
        var saved = site.Id.Length > 0 ? site : site with { Id = ObjectId.GenerateNewId().ToString() };
        await _sites.ReplaceOneAsync(x => x.Id == saved.Id, SiteDocument.From(saved),
                new ReplaceOptions { IsUpsert = true }, ct)
            .ConfigureAwait(false);
        return saved;
    }

    /// <summary>
    /// Removes the primary flag from every other location of that organisation. Done before
    /// saving one that wants it, so only one stays primary.
    /// </summary>
    public Task DemotePrimarySitesAsync(
        string organizationId, string? exceptSiteId, CancellationToken ct = default)
        => _sites.UpdateManyAsync(
            x => x.OrganizationId == organizationId && x.Id != exceptSiteId && x.IsPrimary,
            Builders<SiteDocument>.Update.Set(x => x.IsPrimary, false), cancellationToken: ct);
}
