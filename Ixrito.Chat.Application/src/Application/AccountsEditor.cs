using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// The Accounts surface's editing session, not persisted. It adds a service from a preset, removes
/// one, or changes which one the next send uses. Edits carry over when the selection moves to
/// another row.
/// </summary>
public sealed class AccountsEditor
{
    private readonly Func<ChatSettingsData> _settings;
    private readonly string? _sparkUrl;
    private List<ProviderAccount> _accounts;

    public AccountsEditor(Func<ChatSettingsData> settings, string? sparkUrl)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _sparkUrl = sparkUrl;
        // A copy of the persisted accounts, so session edits stay out of the settings until the
        // caller saves them.
        _accounts = _settings().Accounts.ToList();
        EditingId = ActiveId;
    }

    public IReadOnlyList<ProviderAccount> Accounts => _accounts;

    /// <summary>Which row the editor pane is showing -- not necessarily active.</summary>
    public string EditingId { get; private set; }

    /// <summary>The service being created but not yet saved, or null.</summary>
    public ProviderAccount? Draft { get; private set; }

    /// <summary>
    /// False when there is no draft, because a null Draft id never equals a non-null EditingId.
    /// </summary>
    public bool IsCreating => Draft?.Id == EditingId;

    /// <summary>The id the next send will use, persisted -- distinct from EditingId.</summary>
    public string ActiveId => _settings().ActiveAccountId ?? "spark";

    /// <summary>The full catalog, built from the session's edited accounts.</summary>
    public IReadOnlyList<ProviderAccount> Catalog() =>
        AccountCatalog.All(_settings() with { Accounts = _accounts }, _sparkUrl);

    public IReadOnlyList<AccountRow> Rows()
    {
        var active = ActiveId;
        var rows = Catalog().Select(a => new AccountRow(
            a.Id, a.DisplayName, Detail(a), a.Id == active, CanRemove: a.Id != "spark", IsDraft: false)
        { Account = a }).ToList();

        if (Draft is { } draft)
        {
            rows.Add(new AccountRow(draft.Id, "New account", "unsaved · pick a provider to begin",
                IsActive: false, CanRemove: true, IsDraft: true));
        }
        return rows;
    }

    /// <summary>Where selecting the row will land, and whether that is the unsaved draft.</summary>
    public (ProviderAccount Account, bool Draft) Show(string id)
    {
        if (Draft is { } draft && draft.Id == id)
        {
            EditingId = draft.Id;
            return (draft, true);
        }
        var catalog = Catalog();
        // An unknown id falls back to the first catalog entry, so the pane always shows something;
        // this throws if the catalog is empty.
        var account = catalog.FirstOrDefault(a => a.Id == id) ?? catalog[0];
        EditingId = account.Id;
        return (account, false);
    }

    /// <summary>
    /// Move the editor to another row, carrying the form's edits to the one being left (an add in
    /// progress stays an unsaved draft). Null when already looking at it or when there is nothing
    /// there to look at.
    /// </summary>
    public ProviderAccount? Select(string id, ProviderAccount form)
    {
        var target = Catalog().FirstOrDefault(a => a.Id == id);
        // Returning before KeepEdits means a click on the current row or an unknown id never
        // writes the form anywhere.
        if (target is null || target.Id == EditingId) { return null; }
        KeepEdits(form);
        EditingId = target.Id;
        return target;
    }

    /// <summary>Start a new service unless one is already in hand; null means that and changes nothing.</summary>
    public ProviderAccount? AddDraft(ProviderAccount form)
    {
        // Only one unsaved draft exists at a time; a second add leaves the current form untouched.
        if (Draft is not null) { return null; }
        KeepEdits(form);
        // The id is the first 8 hex digits of a new Guid, short enough for a row key;
        // AgentModeUserTouched is set so the capability default is not overwritten later.
        Draft = new ProviderAccount(Guid.NewGuid().ToString("n")[..8], "", "https://",
            ProviderCapabilities.Conservative, AgentModeUserTouched: true);
        EditingId = Draft.Id;
        return Draft;
    }

    /// <summary>Remove a saved service, or discard the draft being added. Spark is never removed.</summary>
    public AccountRemoval Remove(string id)
    {
        if (id == "spark") { return AccountRemoval.Refused; }
        if (Draft?.Id == id)
        {
            // An add abandoned mid-edit was never saved, so only the draft goes.
            Draft = null;
            // Returns to the persisted active row, since the draft was never selectable as active.
            EditingId = ActiveId;
            return AccountRemoval.DraftDiscarded;
        }
        _accounts = AccountCatalog.Remove(_accounts, id).ToList();
        // After removing a saved row the editor falls back to the built-in service, which cannot
        // be removed.
        EditingId = "spark";
        return AccountRemoval.Removed;
    }

    /// <summary>Abandon the edit: any draft is dropped and the editor goes back to the active row.</summary>
    public void Cancel()
    {
        Draft = null;
        EditingId = ActiveId;
    }

    public AccountsSave Save(ProviderAccount form, string typedApiKey, bool makeActive)
    {
        var wasCreating = IsCreating;
        (string Id, string Key)? key = null;

        if (EditingId != "spark")
        {
            // The form's own Id is replaced with the row being edited, so a form filled from
            // another row cannot overwrite that row; the built-in service is never written into
            // the session's accounts.
            _accounts = AccountCatalog.Upsert(_accounts, form with { Id = EditingId }).ToList();
            if (typedApiKey.Length > 0) { key = (EditingId, typedApiKey); }
        }

        // Read before the draft is cleared, because IsCreating depends on Draft and would be false
        // afterwards.
        if (wasCreating) { Draft = null; }
        // makeActive only takes effect for a new service; saving an existing one leaves the
        // persisted active id as it was.
        var active = wasCreating && makeActive ? EditingId : ActiveId;

        return new AccountsSave(_accounts, active, key, wasCreating);
    }

    private void KeepEdits(ProviderAccount form)
    {
        // While adding, edits stay on the draft and never reach the saved accounts until Save.
        if (IsCreating) { Draft = form with { Id = EditingId }; return; }
        if (EditingId != "spark")
        {
            _accounts = AccountCatalog.Upsert(_accounts, form with { Id = EditingId }).ToList();
        }
    }

    /// <summary>
    /// A preset is a base URL plus the capability set that URL's convention is known to support, so
    /// adding a service reads as "pick what it is" rather than "configure a provider".
    /// </summary>
    public static (string BaseUrl, ProviderCapabilities Capabilities) PresetSeed(string providerId) => providerId switch
    {
        "ollama" => ("http://127.0.0.1:11434/v1", new ProviderCapabilities(ModelEnumeration: true, Streaming: true, Tools: false, InlineImages: false)),
        "lmstudio" => ("http://127.0.0.1:1234/v1", new ProviderCapabilities(ModelEnumeration: true, Streaming: true, Tools: false, InlineImages: false)),
        "openai" => ("https://api.openai.com/v1", new ProviderCapabilities(ModelEnumeration: false, Streaming: true, Tools: true, InlineImages: false)),
        _ => ("https://", ProviderCapabilities.Conservative),
    };

    /// <summary>The radio a saved account is shown under: the convention it is speaking.</summary>
    public static string ProviderIdFor(ProviderAccount account)
    {
        var url = account.BaseUrl;
        // The port checks run before the scheme check, so a local server on 11434 or 1234 is
        // recognised even over https.
        if (url.Contains(":11434")) { return "ollama"; }
        if (url.Contains(":1234")) { return "lmstudio"; }
        // Any other https URL is shown under the openai radio; plain http or other schemes count
        // as custom.
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "openai" : "custom";
    }

    public static string Detail(ProviderAccount account)
    {
        var host = Uri.TryCreate(account.BaseUrl, UriKind.Absolute, out var uri) ? uri.Host : account.BaseUrl;
        var parts = new List<string> { host };
        if (account.Id == "spark") { parts.Add("pinned cert"); }
        parts.Add(account.Capabilities.AgentMode ? "agent mode" : "plain chat");
        if (account.Capabilities.Tools) { parts.Add("tools"); }
        if (account.Capabilities.InlineImages) { parts.Add("images"); }
        return string.Join(" · ", parts);
    }
}
