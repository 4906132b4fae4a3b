using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixrito.Drayage.Application;

// What a shipping line is, and how you keep one.
//
// A line is an organization, keyed here by the organization's id. What this
// adds over the organization is a SCAC and a desk contact. The SCAC is what
// the line identifies itself by; the desk contact is a person acting for the
// line's organization.
//
// The desk contact belongs to the line's organization. Attaching the line to
// some other organization's person would not be refused by the store, which
// does not model affiliations; it is refused here instead.
// An unset desk contact is legal: a SCAC can be recorded before the person is.
//
// The only fee a line carries is per diem.
public sealed class ShippingLineService
{
    public const string ScacRequired = "A shipping line needs its SCAC before it can be saved — it is how the line identifies itself.";
    public const string ScacShapeRule = "A SCAC is four letters.";
    public const string ScacTaken = "{0} already holds {1}. A SCAC names one line.";
    public const string AlreadyALine = "That organization is already a shipping line.";
    public const string OrganizationRequired = "Pick the line’s organization, or add one by name, before it can be saved.";
    public const string OrganizationUnknown = "That organization is not in Accounting.";
    public const string DeskContactNotTheLines = "The import desk must be one of the line's people.";
    public const string CreatedButNotSaved = "The organization was created in Accounting, but the line was not saved. Save again to finish.";

    private readonly IShippingLineStore lines;
    private readonly ILineTerminalStore links;
    private readonly IOrganizationDirectory organizations;
    private readonly IOrganizationRegistrar registrar;
    private readonly IContactDirectory contacts;
    private readonly ITerminalStore terminals;

    /// <summary>
    /// The contact and terminal stores are optional. Without them, desk choices and terminal names
    /// come back empty or as raw ids, and any non-empty desk contact is refused on save.
    /// </summary>
    public ShippingLineService(
        IShippingLineStore lines,
        ILineTerminalStore links,
        IOrganizationDirectory organizations,
        IOrganizationRegistrar registrar,
        IContactDirectory contacts = null,
        ITerminalStore terminals = null)
    {
        this.lines = lines;
        this.links = links;
        this.organizations = organizations;
        this.registrar = registrar;
        this.contacts = contacts;
        this.terminals = terminals;
    }

    public async Task<IReadOnlyList<ShippingLineRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await lines.ListAsync(ct).ConfigureAwait(false);

        var bases = (await organizations
                .ByIdsAsync(all.Select(l => l.OrganizationId).ToList(), ct)
                .ConfigureAwait(false))
            .ToDictionary(o => o.Id, StringComparer.Ordinal);
        // All links in one call; bucket by line in memory.
        var allLinks = await links.ListAsync(ct).ConfigureAwait(false);
        // Resolve terminal ids to names so the card can show them
        // instead of opaque ids.
        var terminalNames = terminals is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : (await terminals.ListAsync(ct).ConfigureAwait(false))
               .ToDictionary(t => t.Id, t => t.Name, StringComparer.Ordinal);

        var rows = new List<ShippingLineRow>();
        foreach (var line in all)
        {
            // This makes one contact lookup per line, in sequence.
            var (desk, dangles) = await DeskAsync(line, ct).ConfigureAwait(false);
            rows.Add(new ShippingLineRow(
                line,
                bases.GetValueOrDefault(line.OrganizationId),
                desk,
                dangles,
                allLinks
                    .Where(k => k.LineOrganizationId == line.OrganizationId)
                    .Select(k => terminalNames.GetValueOrDefault(k.TerminalId, k.TerminalId))
                    .ToList()));
        }

        return rows;
    }

    public async Task<ShippingLineSaved> SaveAsync(
        ShippingLineDraft draft,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // SCAC first: it is the cheaper refusal and the one with the clearest
        // sentence.
        var scac = draft.Scac.Trim().ToUpperInvariant();
        // Checked before the shape rule so an empty field gets the "required" sentence and not the
        // shape one.
        if (scac.Length == 0)
        {
            return new ShippingLineSaved(null, ScacRequired, null);
        }
        if (!ScacShape.IsMatch(scac))
        {
            return new ShippingLineSaved(null, ScacShapeRule, null);
        }

        // Refused before anything is created, so an organization isn't written
        // first on a line that then refuses to save.
        var perDiemRefusal = PerDiemSchedule.Refusal(draft.PerDiem);
        if (perDiemRefusal is not null)
        {
            return new ShippingLineSaved(null, perDiemRefusal, null);
        }

        string created = null;
        string organizationId;

        var existing = draft.OrganizationId;
        if (string.IsNullOrEmpty(existing) is false)
        {
            // The directory is read only to confirm the organization exists. Nothing from it is
            // kept.
            var base_ = await organizations.ByIdAsync(existing, ct).ConfigureAwait(false);
            if (base_ is null)
            {
                return new ShippingLineSaved(null, OrganizationUnknown, null);
            }

            organizationId = existing;
        }
        else
        {
            var name = draft.NewOrganizationName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                // Neither an organization nor a name for one: there is no line
                // to save, and "a line needs an organization" is what that is.
                return new ShippingLineSaved(null, OrganizationRequired, null);
            }

            // The registrar's id becomes the line's key. From here on a refusal leaves that
            // organization behind.
            var registered = await registrar.CreateAsync(name, ct).ConfigureAwait(false);
            organizationId = registered.Id;
            created = organizationId;
        }

        // Once an organization has been created, the rest is not cancelled,
        // so the organization is not left without its line.
        var afterCreate = created is not null ? CancellationToken.None : ct;

        var desk = draft.DeskContactId.Trim();
        if (desk.Length > 0)
        {
            // With no contact directory nobody is reachable, so any non-empty desk contact is
            // refused. An empty one is still accepted.
            var reachable = contacts is null
                ? []
                : await contacts
                    .ForOrganizationAsync(organizationId, afterCreate)
                    .ConfigureAwait(false);
            // An archived person does not count, even if they are listed under the organization.
            // Matching is by exact contact id.
            var governed = reachable.Any(p => p.Contact.Id == desk && p.Contact.IsArchived is false);
            if (governed is false)
            {
                // This can follow a fresh registration. In that case the organization stays in
                // Accounting and its id goes back in the result.
                return new ShippingLineSaved(null, DeskContactNotTheLines, created);
            }
        }

        // Revising a line without sending a schedule must not clear the
        // schedule it already has, so it is read back and kept. A new line
        // has nothing to read back.
        var perDiem = draft.PerDiem
            ?? (draft.IsNew
                ? null
                : (await lines.GetAsync(organizationId, afterCreate).ConfigureAwait(false))?.PerDiem);

        // A schedule with no free days and an empty tier list is no schedule.
        if (perDiem is not null && perDiem.FreeDays == 0 && perDiem.Tiers is { Count: 0 })
        {
            perDiem = null;
        }

        // The desk id is stored trimmed and may be empty. The per-diem is whatever survived the
        // read-back and the emptiness rule.
        var line = new ShippingLine(organizationId, scac, desk, perDiem);
        try
        {
            // draft.IsNew lets the store tell an insert from an update. Its conflicts arrive as
            // ShippingLineConflictException.
            await lines.SaveAsync(line, draft.IsNew, afterCreate).ConfigureAwait(false);
        }
        catch (ShippingLineConflictException ex)
        {
            // Only a SCAC clash needs a second lookup to name the holder. Any other conflict means
            // the organization already carries a line.
            var reason = ex.Conflict == ShippingLineConflict.Scac
                ? await ScacTakenBy(scac, afterCreate).ConfigureAwait(false)
                : AlreadyALine;
            // The created id is still returned on a refusal, so the caller knows an organization
            // now exists without its line.
            return new ShippingLineSaved(null, reason, created);
        }
        catch (Exception) when (created is not null)
        {
            // The organization went in but the line did not. Name that, with
            // the id so nobody has to find it again.
            return new ShippingLineSaved(null, CreatedButNotSaved, created);
        }

        return new ShippingLineSaved(line, null, created);
    }

    private async Task<string> ScacTakenBy(string scac, CancellationToken ct)
    {
        var all = await lines.ListAsync(ct).ConfigureAwait(false);
        // Stored SCACs were upper-cased on save, so an ordinal match against the normalized SCAC
        // finds the holder. If none is found, the message falls back to "Another line".
        var holder = all.FirstOrDefault(l => l.Scac == scac);
        var base_ = holder is null ? null : await organizations.ByIdAsync(holder.OrganizationId, ct).ConfigureAwait(false);
        // The trading name is preferred, then the legal name.
        var name = base_?.TradingName ?? base_?.Name ?? "Another line";
        return string.Format(CultureInfo.InvariantCulture, ScacTaken, name, scac);
    }

    // The terminals a line moves containers through, as names.
    // The link's TerminalId is kept as the fallback so a terminal that has
    // since been removed still shows as something rather than disappearing.
    public async Task<IReadOnlyList<LinkedTerminal>> LinkedTerminalsAsync(
        string lineOrganizationId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(lineOrganizationId))
        {
            return [];
        }

        var linked = (await links.ListAsync(ct).ConfigureAwait(false))
            .Where(l => l.LineOrganizationId == lineOrganizationId)
            .ToList();

        var known = terminals is null
            ? new Dictionary<string, Terminal>(StringComparer.Ordinal)
            : (await terminals.ListAsync(ct).ConfigureAwait(false))
              .ToDictionary(t => t.Id, StringComparer.Ordinal);

        return [
            .. linked
                .Select(l => known.TryGetValue(l.TerminalId, out var t)
                    ? new LinkedTerminal(t.Id, t.Name, t.Firms, t.PortLocode)
                    : new LinkedTerminal(l.TerminalId, l.TerminalId, "", ""))
                // A terminal's name is what an agent recognizes; its id is not.
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase),
        ];
    }

    // Every terminal on file, as choices for the card's picker.
    public async Task<IReadOnlyList<LinkedTerminal>> TerminalChoicesAsync(CancellationToken ct = default)
    {
        if (terminals is null)
        {
            return [];
        }
        return
        [
            .. (await terminals.ListAsync(ct).ConfigureAwait(false))
                .Select(t => new LinkedTerminal(t.Id, t.Name, t.Firms, t.PortLocode))
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase),
        ];
    }

    // Makes the line's links exactly the given set: links to terminals not in
    // the set are removed, and terminals in the set without a link get one.
    public async Task SaveLinksAsync(
        string lineOrganizationId,
        IReadOnlyCollection<string> terminalIds,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lineOrganizationId);
        ArgumentNullException.ThrowIfNull(terminalIds);

        // Blank ids are dropped and duplicates collapse, so ["T1", "T1", " "] yields one link to
        // T1.
        var held = terminalIds.Where(id => string.IsNullOrWhiteSpace(id) is false).ToHashSet(StringComparer.Ordinal);
        var existing = (await links.ListAsync(ct).ConfigureAwait(false))
            .Where(l => l.LineOrganizationId == lineOrganizationId)
            .ToList();

        // Deletions run before additions and nothing is transactional. A failure or cancellation
        // midway leaves a partial set, which a repeat call completes.
        foreach (var link in existing.Where(l => held.Contains(l.TerminalId) is false))
        {
            await links.DeleteAsync(link.Id, ct).ConfigureAwait(false);
        }

        // Comparison is ordinal, so "t1" and "T1" count as different terminals.
        foreach (var id in held.Where(id => existing.Any(l => l.TerminalId == id) is false))
        {
            // A new link carries nothing but the line and the terminal.
            await links.SaveAsync(
                new LineTerminal(lineOrganizationId, id, "", "", "", "", "", null), ct).ConfigureAwait(false);
        }
    }

    // Removes the links first, the line second, so no link is left pointing
    // at a line that is gone.
    public async Task DeleteAsync(string organizationId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);

        // The links go first and the line second. A failure between the two leaves the line with
        // no links and not the reverse.
        await links.DeleteForLineAsync(organizationId, ct).ConfigureAwait(false);
        await lines.DeleteAsync(organizationId, ct).ConfigureAwait(false);
    }

    // The organization choices for the form. A line is one line per
    // organization, so an organization already carrying one is not offered —
    // except the one being edited, which has to stay there to be kept.
    public async Task<IReadOnlyList<OrganizationSummary>> OrganizationChoicesAsync(
        string editing = null,
        CancellationToken ct = default)
    {
        var all = await organizations.AllAsync(ct).ConfigureAwait(false);
        var lines_ = await lines.ListAsync(ct).ConfigureAwait(false);
        var taken = lines_.Select(l => l.OrganizationId).ToHashSet(StringComparer.Ordinal);

        // With editing null, only organizations without a line are offered.
        return [
            .. all.Where(o => o.Id == editing || taken.Contains(o.Id) is false),
        ];
    }

    // The people under one organization, as choices for the desk contact,
    // each with their role at that organization.
    public async Task<IReadOnlyList<(string ContactId, string Name, string Role)>> DeskChoicesAsync(
        string organizationId,
        CancellationToken ct = default)
    {
        if (contacts is null || string.IsNullOrWhiteSpace(organizationId))
        {
            return [];
        }

        var reachable = await contacts.ForOrganizationAsync(organizationId, ct).ConfigureAwait(false);

        List<(string ContactId, string Name, string Role)> viable = [];
        // Archived people are left out, matching the rule SaveAsync applies to the desk contact.
        foreach (var person in reachable.Where(p => p.Contact.IsArchived is false))
        {
            // The role is empty when the person has no acts-for entry for this organization.
            var role = person.ActsFor.FirstOrDefault(a => a.OrganizationId == organizationId)?.Role ?? "";
            viable.Add((person.Contact.Id, person.Contact.Name, role));
        }

        return viable;
    }

    // Phone and email of a picked desk contact, so the form can show where the
    // person reaches rather than only their name.
    public async Task<(string ContactPhone, string ContactEmail)> DeskReachAsync(
        string contactId,
        CancellationToken ct = default)
    {
        if (contacts is null || string.IsNullOrWhiteSpace(contactId))
        {
            return ("", "");
        }

        var person = await contacts.ByIdAsync(contactId, ct).ConfigureAwait(false);

        // An unknown id gives two empty strings, the same as no selection.
        return person?.Contact is not null
            ? (person.Contact.Phone, person.Contact.Email)
            : ("", "");
    }

    public async Task<bool> IsShippingLineAsync(string organizationId, CancellationToken ct = default)
    {
        // A blank id short-circuits to false without touching the store.
        var line = !string.IsNullOrWhiteSpace(organizationId)
            && (await lines.GetAsync(organizationId, ct).ConfigureAwait(false)) is not null;
        return line;
    }

    private async Task<(ContactSummary Desk, bool Dangling)> DeskAsync(
        ShippingLine line,
        CancellationToken ct)
    {
        // An empty desk id means none was set. That is not dangling.
        if (contacts is null || line.DeskContactId.Length == 0)
        {
            return (null, false);
        }

        var person = await contacts.ByIdAsync(line.DeskContactId, ct).ConfigureAwait(false);
        if (person is null)
        {
            // The link is there and what it pointed at is not. Named, because
            // a line with a vanished desk reads as if nobody was set.
            return (null, true);
        }

        // Also dangling when the person is archived or no longer acts for the
        // line's organization.
        var actingForTheLine = person.ActsFor.Any(a => a.OrganizationId == line.OrganizationId);
        // The contact is still returned when dangling, so the card can show who was set.
        return (person.Contact, person.Contact.IsArchived || actingForTheLine is false);
    }

    // A SCAC is exactly four letters.
    private static readonly Regex ScacShape = new("^[A-Z]{4}$", RegexOptions.Compiled);
}
