
namespace Ixrito.Drayage.Application;

/// <summary>
/// What the Organizations and the Contacts lists show once each row is read against the rest of the data.
/// An organization's people are assembled from the one contact directory query those organizations share, so a
/// Contacts row and its owning organization can never disagree about who a person is.
/// </summary>
public sealed class PartyViewService(IOrganizationDirectory organizations, IContactDirectory contacts, IShippingLineStore? lines = null, ILineTerminalStore? lineTerminals = null, ITerminalStore? terminals = null, IQuoteStore? quotes = null, IBookingStore? bookings = null, IDriverStore? drivers = null)
{
    /// <summary>Every organization, each with the roles it fills, its people, its shipping line, its terminal links, its terminals and its driver.</summary>
    public async Task<IReadOnlyList<OrganizationRow>> OrganizationsAsync(CancellationToken ct = default)
    {
        // Both lists read the same organization snapshot, so every id in it has a people entry and
        // people[o.Id] below cannot miss.
        var all = await organizations.AllAsync(ct).ConfigureAwait(false);
        var people = await PeopleAsync(all, ct).ConfigureAwait(false);

        // A store left unset gives an empty list, so that role, count or link is simply absent
        // rather than an error.
        var lineList = lines is null ? [] : await lines.ListAsync(ct).ConfigureAwait(false);
        var links = lineTerminals is null ? [] : await lineTerminals.ListAsync(ct).ConfigureAwait(false);
        var terminalList = terminals is null ? [] : await terminals.ListAsync(ct).ConfigureAwait(false);
        var driverList = drivers is null ? [] : await drivers.ListAsync(ct).ConfigureAwait(false);

        return all.Select(o =>
        {
            // Only the first matching line or driver is kept; a second one naming the same
            // organization is not shown.
            var line = lineList.FirstOrDefault(l => l.OrganizationId == o.Id);
            // Ordinal ordering keeps the terminal order stable across cultures.
            var yard = terminalList.Where(t => t.OperatorOrganizationId == o.Id).OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
            var fills = new List<string>();
            if (line is not null) { fills.Add("Shipping line"); }
            if (yard.Count > 0) { fills.Add("Terminal operator"); }
            var driver = driverList.FirstOrDefault(d => d.OrganizationId == o.Id);
            if (driver is not null) { fills.Add("Driver"); }
            // Counts links where this organization is the line side, e.g. a line linked to three
            // terminals shows 3.
            return new OrganizationRow(o, fills, people[o.Id], line, links.Count(l => l.LineOrganizationId == o.Id), yard, driver);
        }).ToList();
    }

    /// <summary>Every person under each organization it acts for, each carrying that organization and the records it is named on.</summary>
    public async Task<IReadOnlyList<ContactRow>> ContactsAsync(CancellationToken ct = default)
    {
        var all = await organizations.AllAsync(ct).ConfigureAwait(false);
        var byId = all.ToDictionary(o => o.Id, StringComparer.Ordinal);
        var people = await PeopleAsync(all, ct).ConfigureAwait(false);
        var nominations = await NominationsAsync(ct).ConfigureAwait(false);

        // A person acting for two organizations yields two rows, one per organization. The
        // fallback affiliation, with an empty role and false, only applies if ActsFor lacks the
        // id, which PeopleAsync's filter should rule out.
        return all.SelectMany(o => people[o.Id].Select(p => (Person: p, Affiliation: p.ActsFor.FirstOrDefault(a => a.OrganizationId == o.Id) ?? new ContactAffiliation(o.Id, o.Name, "", false))))
            .Select(x =>
                new ContactRow(x.Person.Contact, x.Affiliation, byId.GetValueOrDefault(x.Affiliation.OrganizationId), nominations.GetValueOrDefault(x.Person.Contact.Id) ?? []))
            .OrderBy(r => r.Contact.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Every organization's people, so everyone is read once and each list is then a lookup.</summary>
    private async Task<Dictionary<string, IReadOnlyList<ContactRecord>>> PeopleAsync(IReadOnlyList<OrganizationSummary> all, CancellationToken ct)
    {
        var everyone = await contacts.AllAsync(ct).ConfigureAwait(false);
        // Each organization's list is filtered from the single contact read, so a person appears
        // under every organization they act for.
        return all.ToDictionary(o => o.Id, o => (IReadOnlyList<ContactRecord>)everyone.Where(p => p.ActsFor.Any(a => a.OrganizationId == o.Id)).ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Who is named on which record, read out of the records themselves. A person named
    /// on nothing is in none of the nominating collections and has no entry here.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<ContactNomination>>> NominationsAsync(CancellationToken ct)
    {
        var found = new List<(string Person, ContactNomination Nomination)>();
        if (quotes is not null)
        {
            foreach (var q in await quotes.ListAsync(ct).ConfigureAwait(false))
            {
                // An empty ContactId means the party names no person, so it is skipped rather than
                // grouped under the empty key.
                found.AddRange(q.PartyList.Where(p => p.ContactId.Length > 0).Select(p => (p.ContactId, new ContactNomination($"Quote {q.Ref}", p.Role))));
            }
        }
        if (bookings is not null)
        {
            foreach (var b in await bookings.ListAsync(ct).ConfigureAwait(false))
            {
                found.AddRange(b.PartyList.Where(p => p.ContactId.Length > 0).Select(p => (p.ContactId, new ContactNomination($"Booking {b.Ref}", p.Role))));
            }
        }
        // Quote nominations come before booking nominations within each person's list, following
        // the order they were added.
        return found.GroupBy(f => f.Person, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ContactNomination>)g.Select(f => f.Nomination).ToList(), StringComparer.Ordinal);
    }
}
