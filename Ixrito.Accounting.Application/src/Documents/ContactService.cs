using Ixrito.Accounting.Application.Parties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>
/// Lists, opens, saves and archives contact persons and their links to organizations.
/// </summary>
public sealed class ContactService
{
	/// <summary>
	/// Every query, save and archive goes through the book; this class holds no state of its own.
	/// </summary>
	private readonly IBook _book;

	public ContactService(IBook book)
	{
		_book = book;
	}

	public Task<IReadOnlyList<Contact>> RosterAsync(
		String query,
		CancellationToken ct = default)
		=> RosterAsync(query, PartyShown.All, ct);

	/// <summary>
	/// People whose name or email contains the query, case-insensitively, filtered by
	/// whether they are archived.
	/// </summary>
	public async Task<IReadOnlyList<Contact>> RosterAsync(
		String query,
		PartyShown shown,
		CancellationToken ct = default)
	{
		// The whole list is loaded and filtered in memory, so cost grows with the size of the
		// book.
		IReadOnlyList<Contact> port = await _book.ContactsAsync(ct).ConfigureAwait(false);

		// An empty query matches everyone; any other value of shown than Active or Archived lets
		// every person through.
		return
		[
			.. port.Where(c => query.Length == 0
			                   || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
			                   || c.Email.Contains(query, StringComparison.OrdinalIgnoreCase))
			       .Where(c => shown switch
			                  {
				                  PartyShown.Active => !c.IsArchived,
				                  PartyShown.Archived => c.IsArchived,
				                  _ => true
			                  })
		];
	}

	public Task<ContactDetail?> OpenAsync(String id, CancellationToken ct = default)
		=> _book.ContactAsync(id, ct);

	/// <summary>
	/// Every person with their links and the organization each link is on.
	/// </summary>
	public Task<IReadOnlyList<ContactDetail>> WithLinksAsync(CancellationToken ct = default)
		=> _book.ContactsWithLinksAsync(ct);

	/// <summary>
	/// The people linked to an organization, each with that organization's own link.
	/// </summary>
	public Task<IReadOnlyList<ContactDetail>> ForOrganizationAsync(
		String organizationId,
		CancellationToken ct = default)
		=> _book.ContactsForOrganizationAsync(organizationId, ct);

	/// <summary>
	/// Record a contact person with <paramref name="links"/> as their organizations,
	/// demoting any other primary contact of an organization a primary link points to.
	/// A refused save says what to correct.
	///
	/// A person holds at most one link per organization.
	/// </summary>
	public async Task<ContactOutcome> SaveAsync(
		Contact contact,
		IReadOnlyList<ContactLink> links,
		CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(contact);
		ArgumentNullException.ThrowIfNull(links);

		// Name and email are trimmed before checking, so a name of only spaces is refused as
		// empty.
		String name  = contact.Name.Trim();
		String email = contact.Email.Trim();

		if (name.Length == 0)
		{
			return ContactOutcome.Refused("A contact needs a name.");
		}
		if (email.Length > 0 && !LooksLikeEmail(email))
		{
			return ContactOutcome.Refused($"\"{email}\" is not an email address.");
		}
		// Organization ids are compared ordinally, so ids differing only in case count as separate
		// organizations.
		if (links.GroupBy(l => l.OrganizationId, StringComparer.Ordinal)
		         .FirstOrDefault(g => g.Count() > 1) is { } twice)
		{
			return ContactOutcome.Refused(
				$"{twice.First().OrganizationName} is linked twice. A person holds one link per "
			  + "organization.");
		}
		// Checked before any lookup, so a primary link with no email is refused without reading
		// the book.
		if (links.Any(l => l.IsPrimary) && email.Length == 0)
		{
			return ContactOutcome.Refused(
				"A primary contact needs an email: it is where the organization's documents go.");
		}

		// With no links the book is not asked; an empty dictionary keeps the lookups below
		// uniform.
		Dictionary<String, Organization> orgs = links.Count == 0
			                              ? new Dictionary<String, Organization>()
			                              : (await _book.OrganizationsByIdsAsync(
				                                 [.. links.Select(l => l.OrganizationId)],
				                                 ct).ConfigureAwait(false))
			                              .ToDictionary(o => o.Id, StringComparer.Ordinal);
		// The first link whose organization is not found refuses the whole save, before anything
		// is written.
		if (links.FirstOrDefault(l => !orgs.ContainsKey(l.OrganizationId)) is { } gone)
		{
			return ContactOutcome.Refused(
				$"No organization {gone.OrganizationId} to link to.");
		}

		// Each link carries its organization's current name.
		List<ContactLink> current = links.Select(l => l with
		                                              {
			                                              OrganizationName = orgs[l.OrganizationId].Name,
			                                              Role             = l.Role.Trim()
		                                              })
		                                 .ToList();

		// ActsForCount is set from the links being saved, so it matches what is stored.
		ContactDetail saved = await _book
			.SaveContactAsync(
				contact with
				{
					Name = name, Email = email, Phone = contact.Phone.Trim(),
					Title = contact.Title.Trim(), Mobile = contact.Mobile.Trim(),
					ActsForCount = current.Count
				},
				current, ct)
			.ConfigureAwait(false);
		// Demotion runs after the save because it needs the saved id to spare this person; a
		// failure here leaves the contact saved with other primaries still in place.
		foreach (ContactLink primary in current.Where(l => l.IsPrimary))
		{
			await _book.DemotePrimaryContactsAsync(primary.OrganizationId, saved.Contact.Id, ct)
			        .ConfigureAwait(false);
		}

		return ContactOutcome.Of(saved);
	}

	/// <summary>
	/// A loose check: a single @ with something before it, a dot after it that does not
	/// follow it directly, no trailing dot and no whitespace.
	/// </summary>
	private static Boolean LooksLikeEmail(String email)
	{
		Int32 at = email.IndexOf('@');
		return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1
		       && !email.EndsWith('.') && !email.Any(Char.IsWhiteSpace);
	}

	public Task ArchiveAsync(String id, CancellationToken ct = default)
		=> _book.ArchiveContactAsync(id, ct);
}
