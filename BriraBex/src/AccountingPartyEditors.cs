using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Parties;
using Ixrito.Drayage;

namespace BriraBex;

/// <summary>
/// Drayage's party hook where the host composes Accounting too: an organization or a contact opens
/// in Accounting's own editor.
/// </summary>
public sealed class AccountingPartyEditors(OrganizationService organizations, ContactService contacts,
    IAccountingHostServices host, Ixrito.FrameDispatcher? ui = null) : IPartyEditors
{
    public async Task<IPartyEditor> OrganizationAsync(string? id = null, CancellationToken ct = default)
    {
        // An id Accounting no longer holds is refused where a read failure lands.
        var organization = id is null
            ? new Organization("", "", PartyStatus.Active)
            : await organizations.OpenAsync(id, ct).ConfigureAwait(false)
              ?? throw new KeyNotFoundException($"Accounting holds no organization {id}.");
        var editor = new OrganizationEditor(organizations, host) { Ui = ui };
        var party = new Editor(editor, () => { editor.Edit(organization, id is null); return null; });
        editor.Saved += o => party.Close(o.Id);
        editor.Cancelled += () => party.Close(null);
        editor.Working += party.Work;
        return party;
    }

    public async Task<IPartyEditor> ContactAsync(string? id = null, CancellationToken ct = default)
    {
        var contact = id is null
            ? null
            : (await contacts.OpenAsync(id, ct).ConfigureAwait(false))?.Contact
              ?? throw new KeyNotFoundException($"Accounting holds no contact {id}.");
        var editor = new ContactEditorPage(contacts, host, contact) { Ui = ui };
        var party = new Editor(editor, () => editor.LoadAsync());
        // The page does not hand back a new contact's id; the list is re-read all the same.
        editor.Closed += saved => party.Close(saved ? contact?.Id ?? "" : null);
        editor.Working += party.Work;
        return party;
    }

    /// <summary>One of Accounting's editors as drayage opens it: a save or a cancel closes it.</summary>
    private sealed class Editor(Ixrito.UiElement page, Func<Task?> load) : IPartyEditor
    {
        public Ixrito.UiElement Page => page;
        public event Action<string>? Saved;
        public event Action? Closed;
        public event Action<Task>? Working;

        public void Load(CancellationToken ct = default)
        {
            if (load() is { } work) Work(work);
        }

        public void RequestBack() => Close(null);

        public void Work(Task work) => Working?.Invoke(work);

        /// <summary>Closes the editor, after a save when <paramref name="savedId"/> is given.</summary>
        public void Close(string? savedId)
        {
            if (savedId is not null) Saved?.Invoke(savedId);
            Closed?.Invoke();
        }
    }
}
