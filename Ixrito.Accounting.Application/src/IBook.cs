using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Accounting.Application.Settlement;

namespace Ixrito.Accounting.Application;

/// <summary>
/// The application's seam onto one book's data — every number the counter sees
/// and every rule it obeys. Presented as a port so the UI carries no knowledge
/// of where that data lives.
/// </summary>
public interface IBook
{
	Task<BookProfile> ProfileAsync(CancellationToken ct = default);

	Task<Balances> BalancesAsync(DateOnly asAt, CancellationToken ct = default);

	Task<ProfitAndLoss> ProfitAndLossAsync(AccountingPeriod period, CancellationToken ct = default);

	Task<IReadOnlyList<AttentionItem>> AttentionAsync(CancellationToken ct = default);

	Task<IReadOnlyList<CashflowMonth>> CashflowAsync(int months, CancellationToken ct = default);

	Task<IReadOnlyList<ActivityEntry>> ActivityAsync(int take, CancellationToken ct = default);

	Task<IReadOnlyList<UnbalancedEntry>> UnbalancedAsync(CancellationToken ct = default);

	Task<IReadOnlyList<AccountingPeriod>> PeriodsAsync(CancellationToken ct = default);

	Task<IReadOnlyList<InvoiceSummary>> InvoicesAsync(CancellationToken ct = default);

	Task<InvoiceTotals> InvoiceTotalsAsync(CancellationToken ct = default);

	Task<InvoiceDetail> InvoiceAsync(string number, CancellationToken ct = default);

	/// <summary>
	/// Records a payment against an outstanding invoice and returns the invoice
	/// as it stands afterwards.
	/// </summary>
	Task<InvoiceDetail> RecordInvoicePaymentAsync(string number, decimal amount, CancellationToken ct = default);

	/// <summary>Creates a <em>draft</em> invoice — no ledger entry, free to revise or delete.</summary>
	/// <remarks>
	/// <paramref name="draft"/> carries the header — recipient, reference,
	/// dates — with its totals ignored; <paramref name="lines"/> are what the
	/// invoice charges for.
	/// </remarks>
	Task<InvoiceDetail> CreateInvoiceAsync(InvoiceSummary draft, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default);

	/// <summary>Replaces a <em>draft</em> invoice's header and lines outright.</summary>
	/// <remarks>
	/// Draft carries no ledger entry, so what is stored is simply what differs —
	/// there is nothing to reverse. The stored number always wins over
	/// <paramref name="draft"/>'s: a draft's number is chosen when the draft is
	/// first created, and silently renumbering it on every later save would
	/// orphan the very lines being edited.
	/// </remarks>
	Task<InvoiceDetail> UpdateDraftInvoiceAsync(InvoiceSummary draft, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default);

	/// <summary>
	/// Voids an <em>approved</em> invoice — the one way an approved invoice may
	/// change state.
	/// </summary>
	Task<InvoiceDetail> VoidInvoiceAsync(string number, CancellationToken ct = default);

	/// <summary>
	/// Removes a <em>draft</em> invoice outright. An invoice that has left
	/// Draft can only be voided.
	/// </summary>
	Task DeleteInvoiceAsync(string number, CancellationToken ct = default);

	/// <summary>
	/// Records a delivery against an invoice — noting how it went out and when.
	/// </summary>
	Task<InvoiceDetail> RecordInvoiceDeliveryAsync(string number, InvoiceDelivery delivery, CancellationToken ct = default);

	Task<IReadOnlyList<BillSummary>> BillsAsync(CancellationToken ct = default);

	/// <summary>Moves a bill from <em>AwaitingApproval</em> to <em>Approved</em> — and, because a bill carries its ledger entry as part of being recorded, posts that entry at the same moment.</summary>
	/// <exception cref="InvalidOperationException">The bill is not in a status the frontend's hand-off rule allows to be advanced.</exception>
	Task ApproveBillAsync(string number, CancellationToken ct = default);

	Task<BillDetail> BillAsync(string number, CancellationToken ct = default);

	Task<BillDetail> CreateBillAsync(BillSummary bill, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default);

	/// <summary>Commits a pay run over the given bills.</summary>
	/// <param name="billNumbers">The bills the run covers.</param>
	/// <returns>A human-readable summary.</returns>
	Task<string> CommitPayRunAsync(IReadOnlyList<string> billNumbers, CancellationToken ct = default);

	Task<IReadOnlyList<Contact>> ContactsAsync(CancellationToken ct = default);

	/// <summary>Loads one contact together with its <em>person links</em> — the organizations it acts for, empty for an organization.</summary>
	Task<ContactDetail> ContactAsync(string id, CancellationToken ct = default);

	/// <summary>Archives a contact — never deletes it, since booked documents may still name it.</summary>
	Task ArchiveContactAsync(string id, CancellationToken ct = default);

	/// <summary>Saves a contact and replaces its person links in one step — a person is written, or left behind, whole.</summary>
	/// <remarks>
	/// Takes <paramref name="links"/> separately rather than carrying them on
	/// <see cref="ContactDetail"/>, so the caller hands in the replacement set
	/// explicitly.
	/// </remarks>
	Task<ContactDetail> SaveContactAsync(Contact contact, IReadOnlyList<ContactLink> links, CancellationToken ct = default);

	/// <summary>Demotes any primary contact other than <paramref name="exceptContactId"/> on the given organization to not-primary.</summary>
	/// <remarks>
	/// Part of the <b>at-most-one-primary-per-organization</b> multiplicity
	/// policy: saving a contact that wants to be primary first clears away
	/// whoever held the slot before, so the slot is never observably held by
	/// two people at once.
	/// </remarks>
	Task DemotePrimaryContactsAsync(string organizationId, string exceptContactId, CancellationToken ct = default);

	Task<IReadOnlyList<Account>> AccountsAsync(CancellationToken ct = default);

	Task ArchiveAccountAsync(string code, CancellationToken ct = default);

	Task<Account> CreateAccountAsync(Account account, CancellationToken ct = default);

	Task<IReadOnlyList<Organization>> OrganizationsAsync(CancellationToken ct = default);

	Task<Organization> OrganizationAsync(string id, CancellationToken ct = default);

	Task<Organization> SaveOrganizationAsync(Organization organization, CancellationToken ct = default);

	Task<IReadOnlyList<OrganizationSite>> OrganizationSitesAsync(string organizationId, CancellationToken ct = default);

	Task<OrganizationSite> SaveOrganizationSiteAsync(OrganizationSite site, CancellationToken ct = default);

	/// <summary>Demotes any other primary site on the organization so only one remains.</summary>
	Task DemotePrimarySitesAsync(string organizationId, string exceptSiteId, CancellationToken ct = default);

	/// <summary>Bulk lookup of sites by id — no filter, pass an empty set to get nothing back.</summary>
	Task<IReadOnlyList<OrganizationSite>> OrganizationSitesByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default);

	/// <summary>Every contact together with its person links; a contact that acts for nobody gets an empty set without a further lookup.</summary>
	/// <remarks>
	/// Default interface method over <see cref="ContactsAsync"/> and
	/// <see cref="ContactAsync"/>.
	/// </remarks>
	async Task<IReadOnlyList<ContactDetail>> ContactsWithLinksAsync(CancellationToken ct = default)
	{
		var all = new List<ContactDetail>();
		// ConfigureAwait(false) in these default methods lets continuations run off the caller's
		// synchronization context, so nothing after an await here may touch UI state.
		var contacts = await ContactsAsync(ct).ConfigureAwait(false);
		// ActsForCount alone decides. A zero count yields an empty link set with no lookup; any
		// other count costs one ContactAsync call, awaited in turn. Output keeps ContactsAsync's
		// order.
		foreach (var c in contacts)
			all.Add(c.ActsForCount == 0
				? new ContactDetail(c, [])
				: await ContactAsync(c.Id, ct).ConfigureAwait(false));
		// Always a new list, empty when there are no contacts.
		return all;
	}

	/// <summary>Every contact that acts for the given organization — used by the organization detail page.</summary>
	async Task<IReadOnlyList<ContactDetail>> ContactsForOrganizationAsync(string organizationId, CancellationToken ct = default)
	{
		var found = new List<ContactDetail>();
		var contacts = await ContactsAsync(ct).ConfigureAwait(false);
		// A contact acting for nobody cannot link to the organization, so it is skipped unfetched.
		// Each remaining contact still costs one sequential ContactAsync call.
		foreach (var c in contacts.Where(c => c.ActsForCount != 0))
		{
			var detail = await ContactAsync(c.Id, ct).ConfigureAwait(false);
			// Plain string equality, so the organization id must match exactly, case included.
			if (detail.Links.Any(l => l.OrganizationId == organizationId))
				found.Add(detail);
		}
		return found;
	}

	/// <summary>Loads a batch of organizations by id — used for the link table display that resolves organization ids without fetching each whole organization. Pass an empty set to get nothing back.</summary>
	async Task<IReadOnlyList<Organization>> OrganizationsByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
	{
		// In the ordinal set, matching is case-sensitive and duplicate ids collapse. Results
		// follow OrganizationsAsync's order, not the order of ids, and unknown ids are dropped
		// silently. Every organization is loaded even for an empty set.
		var wanted = ids.ToHashSet(StringComparer.Ordinal);
		var all = await OrganizationsAsync(ct).ConfigureAwait(false);
		var result = new List<Organization>();
		result.AddRange(all.Where(o => wanted.Contains(o.Id)));
		return result;
	}

	/// <summary>
	/// Adds a role to an organization if that role kind is not already present and
	/// enabled. Returns true when the organization was saved, false otherwise.
	/// </summary>
	async Task<bool> AddOrganizationRoleAsync(string organizationId, PartyRole role, CancellationToken ct = default)
	{
		// Going through the bulk lookup means an unknown id returns false instead of throwing.
		var all = await OrganizationsByIdsAsync(new[] { organizationId }, ct).ConfigureAwait(false);
		if (all.Count == 0) return false;
		var org = all[0];
		// When several roles share the kind, only the first one decides whether to return early.
		var existing = org.Roles.FirstOrDefault(r => r.Kind == role.Kind);
		// The save is skipped only when the organization is Active and the role is already
		// enabled. For any other organization status, an enabled role is still rewritten and
		// saved, and true comes back.
		if (org.Status == PartyStatus.Active && existing is not null && existing.IsEnabled)
			return false;
		// A new kind is appended exactly as passed. An existing kind keeps its own fields and is
		// only re-enabled and set Active, so the passed role's other values are discarded. Every
		// role of that kind is changed.
		IEnumerable<PartyRole> updated = existing is null
			? org.Roles.Append(role)
			: org.Roles.Select(r => r.Kind == role.Kind
				? r with { IsEnabled = true, Status = PartyStatus.Active }
				: r);
		// Sorting by Kind gives the saved list one order however the role got in, so a newcomer
		// does not simply trail at the end. The organization's own status is left as it was.
		var next = org with { Roles = [.. updated.OrderBy(r => r.Kind)] };
		await SaveOrganizationAsync(next, ct).ConfigureAwait(false);
		return true;
	}

	/// <summary>Bulk lookup of charge codes by id. Pass an empty set to get nothing back.</summary>
	async Task<IReadOnlyList<ChargeCode>> ChargeCodesByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
	{
		// The same rules as OrganizationsByIdsAsync apply: ids are matched ordinally and
		// case-sensitively, and results follow ChargeCodesAsync's order. Unknown ids are dropped,
		// and all codes are loaded even for an empty set.
		var wanted = ids.ToHashSet(StringComparer.Ordinal);
		var all = await ChargeCodesAsync(ct).ConfigureAwait(false);
		var result = new List<ChargeCode>();
		result.AddRange(all.Where(c => wanted.Contains(c.Id)));
		return result;
	}

	Task<IReadOnlyList<ChargeCode>> ChargeCodesAsync(CancellationToken ct = default);

	Task RetireChargeCodeAsync(string id, CancellationToken ct = default);

	Task<ChargeCode> SaveChargeCodeAsync(ChargeCode code, CancellationToken ct = default);

	Task<IReadOnlyList<Tariff>> TariffsAsync(CancellationToken ct = default);

	Task<Tariff> SaveTariffAsync(Tariff tariff, CancellationToken ct = default);

	Task<IReadOnlyList<JournalEntry>> JournalMonthAsync(string month, CancellationToken ct = default);

	Task<JournalEntry> PostJournalAsync(JournalEntry entry, CancellationToken ct = default);

	/// <summary>Every journal entry one document posted, in the order it was recorded — for a view from a document's own screen, which opens on a document number rather than a row.</summary>
	Task<IReadOnlyList<JournalEntry>> JournalBySourceAsync(string module, string key, CancellationToken ct = default);

	Task<IReadOnlyList<string>> ReconciliationIdsAsync(CancellationToken ct = default);

	Task<Reconciliation> ReconciliationAsync(string id, CancellationToken ct = default);

	Task<IReadOnlyList<MatchProposal>> MatchProposalsAsync(string id, CancellationToken ct = default);

	Task FinishReconciliationAsync(string id, CancellationToken ct = default);

	Task<Report> ReportAsync(ReportStatement statement, string period, ReportBasis basis, bool comparative, CancellationToken ct = default);

	Task<BookSettings> BookSettingsAsync(CancellationToken ct = default);

	Task<IReadOnlyList<PermissionRow>> PermissionsAsync(CancellationToken ct = default);

	Task SetPermissionAsync(string action, bool granted, CancellationToken ct = default);

	Task<IReadOnlyList<SampleLedger>> SampleLedgersAsync(CancellationToken ct = default);

	Task CreateBooksAsync(string templateId, CancellationToken ct = default);
}
