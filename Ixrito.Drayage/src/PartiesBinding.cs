using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Binds a record's Parties tab to its data: the organizations each role may pick from, the
/// contacts of a picked organization (read through the record's service and kept per
/// organization), the card summaries, and the role rows the record stores.
/// </summary>
public sealed class PartiesBinding
{
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<PartyContact>>> _contacts;
    private readonly Dictionary<string, IReadOnlyList<PartyContact>> _people = new(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, IReadOnlyList<(string Id, string Name)>> _organizations =
        new Dictionary<string, IReadOnlyList<(string Id, string Name)>>(StringComparer.Ordinal);

    public PartiesBinding(PartiesTab? tab, Func<string, CancellationToken, Task<IReadOnlyList<PartyContact>>> contacts)
    {
        ArgumentNullException.ThrowIfNull(tab);
        Tab = tab;
        _contacts = contacts ?? throw new ArgumentNullException(nameof(contacts));
        Tab.Organizations = role => _organizations.GetValueOrDefault(role.Key, [])
            .Select(o => Row(Tab.Organization(role.Key)?.IdField, o.Id, ("name", o.Name)));
        Tab.Contacts = ContactRows;
        Tab.CardField = CardText;
    }

    /// <summary>The tab this binding fills.</summary>
    public PartiesTab Tab { get; }

    /// <summary>Where the tab is touched after a read; null stays on the current thread.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>A contact read started by a pick the user made, for the host's busy indicator.</summary>
    public event Action<Task>? Working;

    /// <summary>
    /// Shows the tab: the organizations offered per role key, and the organization and contact
    /// already picked per role key. The contacts of every picked organization are read first.
    /// </summary>
    public async Task ShowAsync(
        IReadOnlyDictionary<string, IReadOnlyList<(string Id, string Name)>> organizations,
        IReadOnlyDictionary<string, (string? Organization, string? Contact)> picks,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(organizations);
        ArgumentNullException.ThrowIfNull(picks);
        foreach (var organization in picks.Values.Select(p => p.Organization).OfType<string>()
                     .Where(o => o.Length > 0).Distinct(StringComparer.Ordinal).ToList())
        {
            if (_people.ContainsKey(organization)) continue;
            _people[organization] = await _contacts(organization, ct).ConfigureAwait(false);
        }

        await FrameSwitch.SwitchTo(Ui);
        _organizations = organizations;
        Tab.Show(picks.ToDictionary(p => p.Key, p => ((string?)p.Value.Organization, p.Value.Contact), StringComparer.Ordinal));
    }

    /// <summary>The role rows as the record stores them: every role with an organization, in the contract's order.</summary>
    public IReadOnlyList<RecordParty> Parties() =>
    [
        .. Tab.Values
            .Where(v => v.Value.OrganizationKey is { Length: > 0 })
            .Select(v => new RecordParty(v.Key, v.Value.OrganizationKey, v.Value.ContactKey ?? "")),
    ];

    /// <summary>
    /// The contact rows of an organization. One not read yet is read now; its rows land in the
    /// role's contact box when the read returns, if the organization is still the one picked.
    /// </summary>
    private IEnumerable<object> ContactRows(RecordFormPartyRole role, string organizationId)
    {
        if (_people.TryGetValue(organizationId, out var people))
            return people.Select(c => Row(Tab.Contact(role.Key)?.IdField, c.Id,
                ("name", c.Name), ("role", c.Role), ("phone", c.Phone ?? ""), ("email", c.Email ?? "")));
        Working?.Invoke(ReadContactsAsync(role, organizationId));
        return [];
    }

    private async Task ReadContactsAsync(RecordFormPartyRole role, string organizationId, CancellationToken ct = default)
    {
        var people = await _contacts(organizationId, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _people[organizationId] = people;
        if (Tab.Organization(role.Key) is not { } organization || organization.SelectedId != organizationId) return;
        if (Tab.Contact(role.Key) is { } contact)
        {
            contact.Rows.Clear();
            contact.Rows.AddRange(ContactRows(role, organizationId));
        }
    }

    /// <summary>
    /// One summary line of a card: the picked contact's phone, e-mail, role or name, or the
    /// organization's name, as the field's derivation (else its label) names it.
    /// </summary>
    private string? CardText(RecordFormPartyRole role, string? organizationId, string? contactId, RecordFormCardField field)
    {
        var contact = organizationId is { Length: > 0 } && contactId is { Length: > 0 }
            && _people.TryGetValue(organizationId, out var people)
            ? people.FirstOrDefault(c => c.Id == contactId)
            : null;
        var what = (field.Derive ?? field.Label).ToLowerInvariant();
        if (what.Contains("phone")) return contact?.Phone;
        if (what.Contains("mail")) return contact?.Email;
        if (what.Contains("role") || what.Contains("title")) return contact?.Role;
        if (what.Contains("org") || what.Contains("company"))
            return _organizations.GetValueOrDefault(role.Key, []).FirstOrDefault(o => o.Id == organizationId).Name;
        return contact?.Name;
    }

    private static Dictionary<string, string> Row(string? idField, string id, params (string Field, string Value)[] fields)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal) { [idField ?? "_id"] = id };
        foreach (var (field, value) in fields) row.TryAdd(field, value);
        return row;
    }
}
