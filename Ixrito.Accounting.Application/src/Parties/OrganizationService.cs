namespace Ixrito.Accounting.Application.Parties;

/// <summary>
/// The use-cases over organizations: register, roster, detail, and their sites.
/// Organizations are enduring, so the only write besides the register is an
/// in-place update; nothing append-only or corrective here.
/// </summary>
public sealed class OrganizationService
{
	private readonly IBook _book;

	public OrganizationService(IBook book) => _book = book;

	/// <summary>
	/// The roster for the server's shelf: organizations whose name contains
	/// <paramref name="query"/> (case-insensitive), un-sorted (the view owns the columns
	/// it displays). Every organization regardless of status; the overload taking
	/// <see cref="PartyShown"/> narrows it. Every organization at once, on the
	/// assumption a book's organizations number in the hundreds, the same
	/// bet <see cref="ParticipantService.ListAsync(string, CancellationToken)"/> makes
	/// for participants.
	/// </summary>
	public Task<IReadOnlyList<Organization>> RosterAsync(string query, CancellationToken ct = default) =>
		RosterAsync(query, PartyShown.All, ct);

	/// <summary>The roster of one shown set; see <see cref="RosterAsync(string, CancellationToken)"/>.</summary>
	public async Task<IReadOnlyList<Organization>> RosterAsync(string query, PartyShown shown, CancellationToken ct = default)
	{
		var organizations = await _book.OrganizationsAsync(ct).ConfigureAwait(false);
		return organizations
			.Where(o => query.Length == 0 || o.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
			.Where(o => shown switch
			{
				PartyShown.Active => o.Status is PartyStatus.Active,
				PartyShown.Archived => o.Status is PartyStatus.Inactive,
				_ => true,
			})
			.ToList();
	}

	/// <summary>One organization in full, or null if no book holds that id.</summary>
	public Task<Organization?> OpenAsync(string id, CancellationToken ct = default) =>
		_book.OrganizationAsync(id, ct);

	/// <summary>
	/// The current form of each named organization, keyed by id: how a money moment
	/// reads a revolving link's stored organization at deal time.
	/// One query; ids naming no organization are simply absent from the result.
	/// </summary>
	public Task<IReadOnlyList<Organization>> ByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default) =>
		ids.Count == 0
			? Task.FromResult<IReadOnlyList<Organization>>([])
			: _book.OrganizationsByIdsAsync([.. ids.Distinct(StringComparer.Ordinal)], ct);

	/// <summary>
	/// The one writer for flipping the vendor role on. Null = done, vendor is now
	/// available; a string = refusal naming why. Atomic set-if-absent in storage;
	/// the enabled role from a concurrent write wins and comes back as success.
	/// </summary>
	public async Task<string?> EnableVendorAsync(string organizationId, CancellationToken ct = default)
	{
		// Storage sets the role only if it is absent, so false means a concurrent write got there
		// first or the organization refused it; the code below works out which.
		if (await _book.AddOrganizationRoleAsync(organizationId, NewRole(PartyRoleKind.Vendor), ct).ConfigureAwait(false))
			return null;

		// Re-read after the refusal so the reply reflects the organization as it stands now, not
		// the form held before the call.
		var raced = await _book.OrganizationsByIdsAsync([organizationId], ct).ConfigureAwait(false);
		if (raced.Count == 0)
			throw new KeyNotFoundException($"No organization {organizationId}.");
		// A concurrent writer already switched the vendor role on, which is the outcome the caller
		// asked for, so it counts as success.
		if (raced[0].Roles.Any(r => r.Kind == PartyRoleKind.Vendor && r.IsEnabled))
			return null;
		// Any refusal that is not an inactive organization is taken to be a concurrent change, and
		// the caller is told to try again.
		return raced[0].Status == PartyStatus.Inactive
			? raced[0].Name + " is inactive. Make it active in Accounting before enabling the Vendor role."
			: raced[0].Name + " changed while the Vendor role was being enabled. Try again.";
	}

	/// <summary>
	/// Every new role starts enabled and Active, with Net 30 terms, a blank address and a zero
	/// balance; the address is filled in later, for example through CopyAddressToRole.
	/// </summary>
	private static PartyRole NewRole(PartyRoleKind kind) => new(
		kind, IsEnabled: true, PartyStatus.Active,
		Terms: "Net 30",
		Address: new Address("", "", "", "", "", "", "", "", ""),
		Balance: 0m);

	/// <summary>
	/// Archive the organization if nothing still names it, the organization
	/// form of ParticipantService.Archive; null = done, a string = refusal
	/// naming why.
	/// </summary>
	public async Task<string?> ArchiveAsync(Organization organization, CancellationToken ct = default)
	{
		// ArchiveRule holds the refusal text, or null when nothing blocks archiving.
		var blocked = organization.ArchiveRule;
		if (blocked is not null)
			return blocked;

		// Archiving only sets the status to Inactive, so the record is kept; roles keep their own
		// status here, unlike ApplyStatus.
		await _book.SaveOrganizationAsync(organization with { Status = PartyStatus.Inactive }, ct).ConfigureAwait(false);
		return null;
	}

	/// <summary>
	/// Enable-or-cancel: adding a role that is already enabled is a no-op.
	/// Within the organization the role's own status defaults to the
	/// organization's.
	/// </summary>
	public static Organization EnableRole(Organization organization, PartyRoleKind kind)
	{
		// The role counts as already on only if it is enabled; a disabled one of the same kind is
		// rebuilt below.
		if (organization.Roles.Any(r => r.Kind == kind && r.IsEnabled))
			return organization; // enable-or-cancel: already on

		// A disabled role of the same kind is dropped and rebuilt from NewRole, so its earlier
		// fields are not kept.
		var roles = organization.Roles.Where(r => r.Kind != kind).ToList();
		// The new role takes the organization's status; an inactive organization gets an inactive
		// role rather than NewRole's Active default.
		roles.Add(NewRole(kind) with { Status = organization.Status });
		// Roles are reordered by kind, so they come back in the same order whatever order they
		// were added in.
		return organization with { Roles = [.. roles.OrderBy(r => r.Kind)] };
	}

	/// <summary>
	/// The organization's own status as its cascade action: activating is the
	/// one-way door (role statuses stay); leaving Active stamps every role
	/// Inactive. The change takes effect on Save, so the view commits right after.
	/// </summary>
	public static Organization ApplyStatus(Organization organization, PartyStatus status) =>
		status == PartyStatus.Active
			? organization with { Status = status }
			: organization with
			{
				Status = status,
				Roles = [.. organization.Roles.Select(r => r with { Status = PartyStatus.Inactive })],
			};

	/// <summary>
	/// Set the Address of the roles of one kind from the organization's, one
	/// direction: a structural value copy in the returned form; nothing else moves.
	/// The copy becomes live where the roles save commits.
	/// </summary>
	public static Organization CopyAddressToRole(Organization organization, PartyRoleKind kind) =>
		organization with
		{
			Roles = [.. organization.Roles.Select(r => r.Kind == kind ? r with { Address = organization.Address } : r)],
		};

	/// <summary>
	/// Save an organization, its roles included (a new one's register), under the
	/// enduring discipline.
	/// </summary>
	public Task<Organization> SaveAsync(Organization organization, CancellationToken ct = default) =>
		_book.SaveOrganizationAsync(organization, ct);

	/// <summary>
	/// The sites on file for one organization — primary ahead of the rest, then by
	/// name — filtered by <paramref name="shown"/> (live by default, like the
	/// organization roster's Active: a retired site is history someone has to go
	/// looking for, not one the office should trip over).
	/// </summary>
	public async Task<IReadOnlyList<OrganizationSite>> SitesAsync(
		string organizationId, PartyShown shown = PartyShown.Active, CancellationToken ct = default)
	{
		var sites = await _book.OrganizationSitesAsync(organizationId, ct).ConfigureAwait(false);
		return sites
			.Where(s => shown switch
			{
				PartyShown.Active => !s.IsRetired,
				PartyShown.Archived => s.IsRetired,
				_ => true,
			})
			.OrderByDescending(s => s.IsPrimary)
			.ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// The sites for each distinct id that names one — one query, in no particular
	/// order. Ids naming no site contribute nothing; the caller reports, this does not.
	/// </summary>
	public Task<IReadOnlyList<OrganizationSite>> SitesByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default) =>
		ids.Count == 0
			? Task.FromResult<IReadOnlyList<OrganizationSite>>([])
			: _book.OrganizationSitesByIdsAsync([.. ids.Distinct(StringComparer.Ordinal)], ct);

	/// <summary>
	/// Add a site to an organization, its primary place if it is the organization's
	/// first live site. The organization must exist and be active; the site is
	/// written with a fresh id, and a primary one clears the stamp from the others.
	/// </summary>
	public async Task<SiteOutcome> CreateSiteAsync(string organizationId, OrganizationSite site, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(site);

		var owners = await _book.OrganizationsByIdsAsync([organizationId], ct).ConfigureAwait(false);
		if (owners.Count == 0)
			return SiteOutcome.Refused($"No organization {organizationId} to add a site to.");
		// Sites are refused on an inactive organization, the same rule the vendor role follows.
		if (owners[0].Status == PartyStatus.Inactive)
			return SiteOutcome.Refused($"{owners[0].Name} is inactive. Make it active before adding a site.");

		var existing = await LiveSitesAsync(organizationId, ct).ConfigureAwait(false);
		// The id is blanked so storage writes a new row, and IsRetired is forced false so a new
		// site always starts out live.
		var next = Trimmed(site) with { Id = "", OrganizationId = organizationId, IsRetired = false };
		var problem = Invalid(next, existing);
		if (problem is not null)
			return SiteOutcome.Refused(problem);
		// With no other live site, this one becomes primary whatever the caller sent, so a live
		// organization with sites always has one primary.
		if (existing.Count == 0)
			next = next with { IsPrimary = true };
		return await WriteAsync(next, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Save a site amended in place. Only a stored, live site may be saved, and a
	/// primary site cannot be un-made primary here; the typed refusal names what
	/// is wrong otherwise. Id reused.
	/// </summary>
	public async Task<SiteOutcome> SaveSiteAsync(OrganizationSite site, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(site);

		var existing = await _book.OrganizationSitesAsync(site.OrganizationId, ct).ConfigureAwait(false);
		var stored = existing.FirstOrDefault(s => s.Id == site.Id);
		if (stored is null)
			return SiteOutcome.Refused($"No site {site.Id} at organization {site.OrganizationId}.");
		if (stored.IsRetired)
			return SiteOutcome.Refused($"{stored.Name} is retired. A retired site keeps its address as history.");
		// Taking primary away is refused here, because that would leave no primary; primary moves
		// only when another site is made primary, which demotes this one in the write.
		if (stored.IsPrimary && !site.IsPrimary)
			return SiteOutcome.Refused($"{stored.Name} is the primary site. Make another site primary instead.");

		// An incoming IsRetired of true is ignored; a site is retired only through
		// RetireSiteAsync.
		var next = Trimmed(site) with { IsRetired = false }; // retirement stays its own door
		// The site is compared against the other live sites, without its own stored row, so saving
		// it under its unchanged name is not taken as a duplicate.
		var otherLive = existing.Where(s => !s.IsRetired && s.Id != site.Id).ToList();
		var problem = Invalid(next, otherLive);
		if (problem is not null)
			return SiteOutcome.Refused(problem);

		return await WriteAsync(next, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Retire a site: history it stays, never deleted. Refused on its
	/// own primary while other live sites remain: one primary while the
	/// organization has more than one site. Null = done; a string names the
	/// refusal. Already-retired is a quiet no-op.
	/// </summary>
	public async Task<string?> RetireSiteAsync(string organizationId, string siteId, CancellationToken ct = default)
	{
		var sites = await _book.OrganizationSitesAsync(organizationId, ct).ConfigureAwait(false);
		var stored = sites.FirstOrDefault(s => s.Id == siteId);
		if (stored is null)
			return $"No site {siteId} at organization {organizationId}.";
		if (stored.IsRetired)
			return null; // enable-or-cancel: already off
		// A primary site may be retired only when it is the last live site; otherwise the
		// organization would be left with live sites and no primary.
		if (stored.IsPrimary && sites.Any(s => !s.IsRetired && s.Id != siteId))
			return $"{stored.Name} is the primary site. Make another site primary before retiring it.";

		// Primary is cleared as the site retires, so a retired site never holds the primary stamp
		// and the live-site rules never see it.
		await _book.SaveOrganizationSiteAsync(stored with { IsRetired = true, IsPrimary = false }, ct).ConfigureAwait(false);
		return null;
	}

	/// <summary>The organization's live (not retired) sites — the uniqueness and primary rules' notion of "existing".</summary>
	private async Task<List<OrganizationSite>> LiveSitesAsync(string organizationId, CancellationToken ct) =>
		(await _book.OrganizationSitesAsync(organizationId, ct).ConfigureAwait(false)).Where(s => !s.IsRetired).ToList();

	/// <summary>
	/// Both site writes' shared tail (create and save): one write, then — only once
	/// the site is stored and is primary — the atomic clear of every other site's
	/// primary stamp. The outcome carries the saved site.
	/// </summary>
	private async Task<SiteOutcome> WriteAsync(OrganizationSite site, CancellationToken ct)
	{
		// The demote runs only after the save returns, because a new site has no id until storage
		// assigns one, and the demote needs that id to spare the saved site.
		var saved = await _book.SaveOrganizationSiteAsync(site, ct).ConfigureAwait(false);
		// The other sites are cleared only when this one is primary; saving a non-primary site
		// leaves the current primary as it is.
		if (saved.IsPrimary)
			await _book.DemotePrimarySitesAsync(saved.OrganizationId, saved.Id, ct).ConfigureAwait(false);
		return SiteOutcome.Of(saved);
	}

	/// <summary>The site with surrounding whitespace stripped from its name and address fields.</summary>
	private static OrganizationSite Trimmed(OrganizationSite s) => s with
	{
		Name = s.Name.Trim(), Line1 = s.Line1.Trim(), City = s.City.Trim(),
		State = s.State.Trim(), PostalCode = s.PostalCode.Trim(), Country = s.Country.Trim(),
	};

	/// <summary>
	/// Null when <paramref name="site"/> is writable against <paramref name="otherLive"/> (the organization's
	/// other live sites): named, addressed (a site is a place), and not a second
	/// site bearing a name already live here. Caller trims first.
	/// </summary>
	private static string? Invalid(OrganizationSite site, IReadOnlyList<OrganizationSite> otherLive)
	{
		// The checks assume the fields are already trimmed, so a name made only of spaces arrives
		// here empty and is refused.
		if (site.Name.Length == 0)
			return "A site needs a name.";
		if (site.Line1.Length == 0)
			return $"{site.Name} needs an address: a site is a place.";
		// Names are compared ignoring case, so "Depot" and "depot" count as the same site name;
		// retired sites are not passed in, so a retired site's name can be used again.
		if (otherLive.Any(s => string.Equals(s.Name, site.Name, StringComparison.OrdinalIgnoreCase)))
			return $"This organization already has a site named {site.Name}.";
		return null;
	}
}
