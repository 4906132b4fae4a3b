namespace Ixrito.Markup;

/// <summary>The Parties tab of a work screen — who is party to the record, one card per
/// role instead of a row each.</summary>
/// <remarks><para>
/// A card is: the role label, "required" or "optional — empty, <em>when-empty</em>", an
/// Organization <see cref="LookupBox"/> beside a Contact one (the contact list is keyed by the
/// organization — re-filled and cleared on change), and a small read-only summary of both under
/// the pair. The summary text comes from <see cref="CardField"/>.
/// </para><para>
/// <b>Required</b> counts an unset organization: the panel reports what is missing in
/// <see cref="RequiredMissing"/>, and the screen decides what to do with it.
/// </para></remarks>
public sealed class PartiesTab : StackPanel
{
    /// <summary>
    /// Role keys match case-sensitively; every role in the contract gets an entry, which the
    /// indexers in Show, FillContacts and Refresh rely on.
    /// </summary>
    private readonly Dictionary<string, (LookupBox Organization, LookupBox Contact,
        List<(RecordFormCardField Field, Label Value)> Fields)> _cards =
        new(StringComparer.Ordinal);

    private readonly RecordFormParties _contract;
    private bool _loading;

    /// <summary>Built from the screen's contract — one card per role, in declared order. With
    /// <see cref="RecordFormParties.Roles"/> empty the tab is an empty panel.</summary>
    public PartiesTab(RecordFormParties contract)
    {
        // A null contract throws before any card is built.
        ArgumentNullException.ThrowIfNull(contract);

        _contract = contract;
        AutoSize = true;
        StretchCross = true;
        Spacing = 12;

        foreach (var role in contract.Roles)
        {
            Children.Add(Card(role));
        }

        // Added only when the contract sets a non-empty note.
        if (!string.IsNullOrEmpty(contract.ReadOnlyNote))
        {
            // A read-only note under the cards, shown dimmed.
            Children.Add(new TextBlock
            {
                Text = contract.ReadOnlyNote,
                FontSize = 11,
                IsEnabled = false,
            });
        }
    }

    /// <summary>The contract this tab was drawn from.</summary>
    public RecordFormParties Contract => _contract;

    /// <summary>Fires when the user picks either lookup on any card — never while
    /// <see cref="Show"/> is filling the panel in, which is when every lookup changes without
    /// the user.</summary>
    public event Action? Changed;

    /// <summary>Fires at the end of <see cref="Show"/>, after the new picks are on the
    /// boxes and their summaries filled — the point where the loaded values become the
    /// baseline instead of counting as an edit.</summary>
    public event Action? Shown;

    /// <summary>The organization rows offered for a role.</summary>
    public Func<RecordFormPartyRole, IEnumerable<object>>? Organizations { get; set; }

    /// <summary>The contact rows offered for a role under the chosen organization key.</summary>
    public Func<RecordFormPartyRole, string, IEnumerable<object>>? Contacts { get; set; }

    /// <summary>The summary text of one card field for a role, given the chosen organization
    /// key and contact key; null or empty shows a dash.</summary>
    public Func<RecordFormPartyRole, string?, string?, RecordFormCardField, string?>? CardField { get; set; }

    /// <summary>The organization lookup of the role keyed <paramref name="role"/>.
    /// Null for a role the contract does not name.</summary>
    public LookupBox? Organization(string role) =>
        _cards.TryGetValue(role, out var card) ? card.Organization : null;

    /// <summary>The contact lookup of the role keyed <paramref name="role"/>.</summary>
    public LookupBox? Contact(string role) =>
        _cards.TryGetValue(role, out var card) ? card.Contact : null;

    /// <summary>Organization key plus contact key per role key — what <see cref="Show"/> took
    /// in, as the tab holds it now.</summary>
    public IReadOnlyDictionary<string, (string OrganizationKey, string ContactKey)> Values
        => _cards.ToDictionary(
            c => c.Key,
            c => (OrganizationKey: c.Value.Organization.SelectedId!,
                  ContactKey: c.Value.Contact.SelectedId!),
            StringComparer.Ordinal);

    /// <summary>The role keys whose organization is unset while the contract requires them.</summary>
    public IReadOnlyList<string> RequiredMissing =>
    [
        .. _contract.Roles
            .Where(r => r.Required && _cards[r.Key].Organization.SelectedId is not { Length: > 0 })
            .Select(r => r.Key),
    ];

    /// <summary>The card's read-only summary under <paramref name="label"/> — what
    /// <see cref="CardField"/> last wrote for it.</summary>
    public string? FieldText(string role, string label) =>
        _cards.TryGetValue(role, out var card)
            ? card.Fields.FirstOrDefault(f => f.Field.Label == label).Value?.Text
            : null;

    /// <summary>Fills every card from its role's row sources and selects the given picks.</summary>
    /// <remarks>
    /// <paramref name="picks"/> carries, per role key, the organization and the contact stored
    /// for the opened record. A role without an entry gets neither. The contact list is filled
    /// from the organization before the contact is selected.
    /// </remarks>
    public void Show(IReadOnlyDictionary<string, (string? OrganizationKey,
        string? ContactKey)> picks)
    {
        ArgumentNullException.ThrowIfNull(picks);

        // Mutes both SelectionChanged handlers so setting every box below raises no Changed; this
        // also means the organization handler does not refill contacts, which is why FillContacts
        // is called directly.
        _loading = true;
        try
        {
            foreach (var role in _contract.Roles)
            {
                var card = _cards[role.Key];

                // Cleared before refilling so calling Show again replaces the rows instead of
                // appending duplicates.
                card.Organization.Rows.Clear();
                // With Organizations unset the lookup is left with no rows.
                var rows = Organizations?.Invoke(role);

                if (rows is not null)
                {
                    card.Organization.Rows.AddRange(rows);
                }

                // A role with no entry in picks gets (null, null), which clears both boxes and
                // disables the contact lookup.
                var (organizationKey, contactKey) = picks.GetValueOrDefault(role.Key);

                // Order matters: organization first, then its contact rows, then the contact key,
                // so the contact is selected against this organization's rows and not the previous
                // record's.
                card.Organization.SelectedId = organizationKey;
                FillContacts(role, organizationKey);
                card.Contact.SelectedId = contactKey;
                Refresh(role);
            }
        }
        finally
        {
            // Cleared in finally so a throwing row source or CardField callback cannot leave the
            // tab muted, and before Shown so a Shown handler that sets a box raises Changed as a
            // user edit would.
            _loading = false; // before Shown
        }

        Shown?.Invoke();
    }

    private UiElement Card(RecordFormPartyRole role)
    {
        var organization = Lookup(_contract.Organization);
        var contact = Lookup(_contract.Contact);

        // FillContacts re-enables it once an organization key is non-empty.
        contact.IsEnabled = false; // until the organization is chosen

        StackPanel body = new()
        {
            AutoSize = true,
            StretchCross = true,
            Spacing = 8,
        };

        // Label, and whether it must be set; on one line over the pair.
        Grid head = new()
        {
            AutoSize = true,
            ColumnSpacing = 10,
        };

        head.Rows.Add(GridLength.Auto);
        head.Columns.Add(GridLength.Auto);
        head.Columns.Add(GridLength.Auto);

        // Upper-cased with the invariant culture so the label looks the same whatever the user's
        // locale.
        head.Add(new Label
        {
            Text = role.Label.ToUpperInvariant(),
            FontSize = 11,
            Bold = true,
            Tracking = 1.2F,
            AutoSize = true,
        }, 0, 0, 1, 1);
        // With WhenEmpty "none" this reads "optional — empty, none"; a required role never shows
        // WhenEmpty.
        head.Add(new Label
        {
            Text = role.Required
                ? "required"
                : string.IsNullOrEmpty(role.WhenEmpty)
                    ? "optional"
                    : $"optional — empty, {role.WhenEmpty}",
            FontSize = 11,
            IsEnabled = false,
            AutoSize = true,
        }, 0, 1, 1, 1);

        body.Children.Add(head);

        Grid pair = new()
        {
            AutoSize = true,
            ColumnSpacing = 12,
            RowSpacing = 4,
        };

        pair.Columns.Add(GridLength.Star());
        pair.Columns.Add(GridLength.Star());

        pair.Rows.Add(GridLength.Auto); // the two captions
        // The boxes get a fixed 28-pixel row; the captions above size to their text.
        pair.Rows.Add(GridLength.Pixels(28)); // the two boxes

        pair.Add(new Label { Text = "Organization", FontSize = 11.5F, AutoSize = true }, 0, 0, 1, 1);
        pair.Add(new Label { Text = "Contact", FontSize = 11.5F, AutoSize = true }, 0, 1, 1, 1);
        pair.Add(organization, 1, 0, 1, 1);
        pair.Add(contact, 1, 1, 1, 1);

        body.Children.Add(pair);

        // The summary: a fixed-width label column beside a star value column. A value the card
        // does not have is a dash, never a blank.
        List<(RecordFormCardField, Label)> fields = [];
        Grid summary = new()
        {
            AutoSize = true,
            ColumnSpacing = 12,
            RowSpacing = 2,
        };

        // A fixed 96-pixel label column keeps values aligned across cards.
        summary.Columns.Add(GridLength.Pixels(96));
        summary.Columns.Add(GridLength.Star());

        for (var row = 0; row < _contract.CardFields.Count; row++)
        {
            var declared = _contract.CardFields[row];

            summary.Rows.Add(GridLength.Auto);
            summary.Add(new Label
            {
                Text = declared.Label,
                FontSize = 11.5F,
                IsEnabled = false,
                AutoSize = true,
            }, row, 0, 1, 1);

            Label value = new()
            {
                Text = "—",
                FontSize = 11.5F,
                Mono = declared.Mono,
                AutoSize = true,
            };

            summary.Add(value, row, 1, 1, 1);
            fields.Add((declared, value));
        }

        body.Children.Add(summary);
        _cards[role.Key] = (organization, contact, fields);

        organization.SelectionChanged += (_) =>
        {
            if (_loading)
            {
                return;
            }

            // The contact list is keyed by the organization chosen: filled, then cleared, so no
            // old contact key is left pointing into the previous organization's list.
            FillContacts(role, organization.SelectedId);
            // The contact key is always dropped on an organization change, even when the new
            // organization's list holds the same key.
            contact.SelectedId = null;
            Refresh(role);
            Changed?.Invoke();
        };
        contact.SelectionChanged += (_) =>
        {
            if (_loading)
            {
                return;
            }

            Refresh(role);
            Changed?.Invoke();
        };

        return new SizedCard(body);
    }

    /// <summary>Refills the role's contact lookup for <paramref name="organizationId"/>; the
    /// lookup stays empty and disabled while no organization is chosen.</summary>
    private void FillContacts(RecordFormPartyRole role, string? organizationId)
    {
        var contact = _cards[role.Key].Contact;

        contact.Rows.Clear();
        // An empty string counts as no organization, the same as null.
        contact.IsEnabled = !string.IsNullOrEmpty(organizationId);

        if (!string.IsNullOrEmpty(organizationId))
        {
            // With Contacts unset the lookup is enabled but has no rows.
            var rows = Contacts?.Invoke(role, organizationId);

            if (rows is not null)
            {
                contact.Rows.AddRange(rows);
            }
        }
    }

    private void Refresh(RecordFormPartyRole role)
    {
        var (organization, contact, fields) = _cards[role.Key];

        foreach (var (field, value) in fields)
        {
            var text = CardField?.Invoke(role, organization.SelectedId, contact.SelectedId, field);

            // Null and empty both show the dash the value label starts with, so a field never
            // reads blank.
            value.Text = string.IsNullOrEmpty(text) ? "—" : text;
        }
    }

    /// <summary>A lookup reading its contract — the box's key field, and the contract's
    /// composed label as display template where one is set.</summary>
    private static LookupBox Lookup(RecordFormOptions? options)
    {
        // A null contract passes a null Holds on to IdFieldFor.
        LookupBox box = new() { IdField = RecordForm.IdFieldFor(options?.Holds) };

        // When this check passes, options is non-null, so the dereference below cannot throw.
        if (!string.IsNullOrEmpty(options?.ComposedLabel))
        {
            box.DisplayTemplate = options.ComposedLabel;
        }

        return box;
    }

    /// <summary>A card sized by Layout: its height follows the measured height of the content
    /// inside, plus the padding.</summary>
    private sealed class SizedCard : Card
    {
        private readonly UiElement _content;

        public SizedCard(UiElement content)
        {
            _content = content;
            Elevated = false;
            Padding = 13;
            Children.Add(content);
        }

        public override void Layout()
        {
            // Width and position come from Bounds after the base pass; only the height is
            // replaced.
            base.Layout();
            // Height is the content's requested height plus padding and border on both sides, e.g.
            // 200 + 2 × 13 + 2 × 1 = 228 with a border of 1.
            SelfSize(SkiaSharp.SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width,
                _content.SizeRequest.Height + 2 * Padding + 2 * BorderWidth));
        }
    }
}
