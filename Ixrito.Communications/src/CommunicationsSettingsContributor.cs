using Ixrito.Communications.Application.Messages;
using Ixrito.Settings;

namespace Ixrito.Communications;

/// <summary>
/// Declares the communications module's settings: the sending bounds and the
/// sandbox switch, all local and in one category.
///
/// <c>communications.sandbox</c> is the switch that makes a demo safe: the
/// service accepts and logs every message and hands nothing to a transport.
/// </summary>
public sealed class CommunicationsSettingsContributor : ISettingsContributor
{
    /// <summary>
    /// These ids are shared with the binding below, so renaming one without the other breaks the
    /// sync.
    /// </summary>
    public const string MaxAttempts = "communications.maxAttempts";
    public const string RetryAfterMinutes = "communications.retryAfterMinutes";
    public const string Sandbox = "communications.sandbox";
    public const string SendingCategory = "Sending";

    public string Module => "communications";

    public void Contribute(SettingsSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        // Defaults come from a fresh CommunicationsSettings, so the schema and the module agree on
        // the starting values.
        var defaults = new CommunicationsSettings();
        schema.Register(new SettingDefinition
        {
            Id = MaxAttempts,
            Kind = SettingKind.Int,
            Label = "Attempts before failing",
            Default = defaults.MaxAttempts,
            Category = SendingCategory,
            Description = "How many times a message is tried before it is marked Failed. Applies from the next accepted message; anything already queued keeps the policy it was queued under.",
            Scope = SettingScope.Local,
        });
        schema.Register(new SettingDefinition
        {
            Id = RetryAfterMinutes,
            Kind = SettingKind.Int,
            Label = "Minutes between attempts",
            Default = (int)defaults.RetryAfter.TotalMinutes,
            Category = SendingCategory,
            Description = "How long a refused message waits before the next attempt. Applies from the next accepted message.",
            Scope = SettingScope.Local,
        });
        schema.Register(new SettingDefinition
        {
            Id = Sandbox,
            Kind = SettingKind.Bool,
            Label = "Sandbox",
            Default = defaults.Sandbox,
            Category = SendingCategory,
            Description = "Accept and log every message, and hand nothing to a transport. The switch that makes a demo safe.",
            Scope = SettingScope.Local,
        });
    }
}

/// <summary>
/// Two-way binding between the host's <see cref="SettingsStore"/> and the
/// module's own <see cref="ISettingsStore"/>.
///
/// Host edits reach the module only when they are in range and differ from
/// what the module last knew. Loading the module's values into the host
/// saves nothing back.
/// </summary>
public sealed class CommunicationsSettingsBinding
{
    private readonly SettingsStore _host;
    private readonly ISettingsStore _module;
    private readonly Ixrito.Application.PendingWork _pending;
    /// <summary>
    /// Null until the first load finishes. While it is null, host changes are ignored.
    /// </summary>
    private CommunicationsSettings? _known;

    public CommunicationsSettingsBinding(
        SettingsStore host, ISettingsStore module, Ixrito.Application.PendingWork pending)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _module = module ?? throw new ArgumentNullException(nameof(module));
        _pending = pending ?? throw new ArgumentNullException(nameof(pending));
        _host.Changed += () =>
        {
            // Saves only when there is a last-known value, the host values are in range and the
            // result differs from what is known. Record equality keeps an unchanged edit from
            // saving.
            if (_known is { } known && Edited(known) is { } edited && edited != known)
                _pending.Track(SaveAsync(edited));
        };
    }

    /// <summary>Loads the module's persisted values into the host and starts
    /// watching. While loading, nothing is known, so the host's change events
    /// save nothing back.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var value = await _module.GetAsync(ct).ConfigureAwait(false);
        // Clearing it first means the Set calls below cannot trigger a save of half-loaded values.
        _known = null;
        _host.Set(CommunicationsSettingsContributor.MaxAttempts, value.MaxAttempts, SettingsStore.Layer.Local);
        _host.Set(CommunicationsSettingsContributor.RetryAfterMinutes, (int)value.RetryAfter.TotalMinutes, SettingsStore.Layer.Local);
        _host.Set(CommunicationsSettingsContributor.Sandbox, value.Sandbox, SettingsStore.Layer.Local);
        // Set only after all three values are in the host, so from here on edits are compared
        // against what was loaded.
        _known = value;
    }

    private CommunicationsSettings? Edited(CommunicationsSettings known)
    {
        var attempts = _host.GetInt(CommunicationsSettingsContributor.MaxAttempts);
        var minutes = _host.GetInt(CommunicationsSettingsContributor.RetryAfterMinutes);
        // At least one attempt is required and zero minutes is allowed. An out-of-range edit is
        // dropped, not clamped.
        if (attempts < 1 || minutes < 0)
            return null; // out of range; keep the last good values
        // The record's other fields are carried over from the known value unchanged.
        return known with
        {
            MaxAttempts = attempts,
            RetryAfter = TimeSpan.FromMinutes(minutes),
            Sandbox = _host.GetBool(CommunicationsSettingsContributor.Sandbox),
        };
    }

    private async Task SaveAsync(CommunicationsSettings edited)
    {
        // Mark first so the Save below, which raises through the store's
        // comparer, cannot be answered by this same binding.
        _known = edited;
        // Reads the stored value again so fields this binding does not manage are kept, and only
        // the three bound fields are replaced.
        var value = await _module.GetAsync().ConfigureAwait(false);
        await _module.SaveAsync(value with
        {
            MaxAttempts = edited.MaxAttempts,
            RetryAfter = edited.RetryAfter,
            Sandbox = edited.Sandbox,
        }).ConfigureAwait(false);
    }
}
