using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ixrito.Settings;

/// <summary>
/// The values of a <see cref="SettingsSchema"/>'s settings, kept per layer. A read takes the
/// User layer's value, else the Local layer's, else the definition's default. Every write
/// raises <see cref="Changed"/>.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Where a value was written: the user's own edit, or the module's stored value.</summary>
    public enum Layer
    {
        /// <summary>An edit made in the Settings surface; wins over every other layer.</summary>
        User,
        /// <summary>The value the module keeps itself, loaded into the host.</summary>
        Local,
    }

    private static readonly Layer[] ReadOrder = [Layer.User, Layer.Local];

    private readonly SettingsSchema _schema;
    private readonly object _gate = new();
    private readonly Dictionary<Layer, Dictionary<string, object>> _layers = new()
    {
        [Layer.User] = new(StringComparer.Ordinal),
        [Layer.Local] = new(StringComparer.Ordinal),
    };

    public SettingsStore(SettingsSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        _schema = schema;
    }

    /// <summary>Raised after every <see cref="Set"/>, changed value or not.</summary>
    public event Action? Changed;

    /// <summary>Writes <paramref name="value"/> to <paramref name="layer"/>; null removes that layer's value, so reads fall back to the next layer.</summary>
    public void Set(string id, object? value, Layer layer = Layer.User)
    {
        ArgumentNullException.ThrowIfNull(id);
        lock (_gate)
        {
            if (value is null) _layers[layer].Remove(id);
            else _layers[layer][id] = value;
        }
        Changed?.Invoke();
    }

    /// <summary>The value in force for <paramref name="id"/>, or <paramref name="fallback"/> when no layer and no default holds one.</summary>
    public object? Get(string id, object? fallback = null) => Resolve(id, out _) ?? fallback;

    /// <summary>The value as text; "" when there is none.</summary>
    public string GetString(string id) => GetString(id, "") ?? "";

    /// <summary>The value as text, or <paramref name="fallback"/> when there is none.</summary>
    public string? GetString(string id, string? fallback) =>
        Resolve(id, out _) is { } value ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;

    /// <summary>The value as a whole number; <paramref name="fallback"/> (else 0) when there is none or it is not a number.</summary>
    public int GetInt(string id, int? fallback = null)
    {
        try
        {
            return Resolve(id, out _) is { } value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : fallback ?? 0;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return fallback ?? 0;
        }
    }

    /// <summary>The value as a number; 0 when there is none or it is not a number.</summary>
    public double GetDouble(string id)
    {
        try
        {
            return Resolve(id, out _) is { } value ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    /// <summary>The value as on/off; text reads "true"/"false", numbers read non-zero as on; false when there is none.</summary>
    public bool GetBool(string id) => Resolve(id, out _) switch
    {
        bool b => b,
        string s => bool.TryParse(s.Trim(), out var parsed) && parsed,
        IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0,
        _ => false,
    };

    /// <summary>Where the value in force comes from: "User", "Local" or "Default".</summary>
    public string SourceOf(string id)
    {
        Resolve(id, out var layer);
        return layer?.ToString() ?? "Default";
    }

    private object? Resolve(string id, out Layer? from)
    {
        lock (_gate)
        {
            foreach (var layer in ReadOrder)
                if (_layers[layer].TryGetValue(id, out var value))
                {
                    from = layer;
                    return value;
                }
        }
        from = null;
        return _schema.Find(id)?.Default;
    }
}
