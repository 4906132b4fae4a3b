using System;
using System.Collections.Generic;

namespace Ixrito.Settings;

/// <summary>Every setting definition the contributors registered, in registration order.</summary>
public sealed class SettingsSchema
{
    private readonly List<SettingDefinition> _all = new();
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);

    /// <summary>The definitions, in the order they were first registered.</summary>
    public IReadOnlyList<SettingDefinition> All => _all;

    /// <summary>Adds a definition. A second definition with the same id replaces the first in its place.</summary>
    public void Register(SettingDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (_index.TryGetValue(definition.Id, out int at))
        {
            _all[at] = definition;
            return;
        }
        _index[definition.Id] = _all.Count;
        _all.Add(definition);
    }

    /// <summary>The definition registered under <paramref name="id"/>, or null.</summary>
    internal SettingDefinition? Find(string id) => _index.TryGetValue(id, out int at) ? _all[at] : null;

    /// <summary>Whether settings of this kind hold a value (every kind but <see cref="SettingKind.Action"/>).</summary>
    public static bool HasValue(SettingKind kind) => kind != SettingKind.Action;
}
