/*
 * Describes every type-bound control in a ControlRegistry as serialisable data: Build walks the
 * registry's (name, type) pairs in ordinal name order and Describe turns each into a ControlInfo.
 * Describe builds one instance through the registry and reads each supported public property from
 * it to get default values. Kind maps each property's CLR type to a markup type name, and Aliases
 * adds a spelling map for the glyph type. ToJson then writes the document with camel-case keys and
 * drops nulls, so optional flags left null do not appear.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// The control surface as data: what a control is, what properties it takes, their types and
/// defaults. Read off the live types and a constructed default instance rather than maintained by
/// hand, so it cannot drift from what the loader accepts.
/// </summary>
public static class ControlInventory
{
    public const string GeneratedBy = "ixritosim controls";

    /// <summary>
    /// Defaults come from a real instance; where one throws, the type's properties are still listed
    /// but the default is marked unavailable. Sorted by name.
    /// </summary>
    public static ControlInventoryDocument Build(ControlRegistry? registry = null,
        IReadOnlyDictionary<string, string>? categories = null)
    {
        // A null registry falls back to the shared Default, which holds no platform component
        // factories unless they were registered on it.
        registry ??= ControlRegistry.Default;

        var controls = new List<ControlInfo>();
        // All returns only type bindings, so factory-only names are not listed; the ordinal sort
        // keeps output order stable between runs.
        foreach (var (name, type) in registry.All().OrderBy(p => p.Name, StringComparer.Ordinal))
            controls.Add(Describe(name, type, registry, categories?.GetValueOrDefault(name)));

        // ToolkitVersion is "0" when the assembly has no version. PropertyCount sums per-control
        // lists, so an inherited property counts once for each control that exposes it.
        return new ControlInventoryDocument
        {
            GeneratedBy = GeneratedBy,
            ToolkitVersion = typeof(UiElement).Assembly.GetName().Version?.ToString() ?? "0",
            ControlCount = controls.Count,
            PropertyCount = controls.Sum(c => c.Properties.Count),
            Controls = controls,
        };
    }

    private static ControlInfo Describe(string name, Type type, ControlRegistry registry, string? category)
    {
        UiElement? instance = null;
        string? noteParts = null;
        try
        {
            // CreateInstance prefers a factory registered under the same name over the type, so
            // defaults come from whatever that factory builds.
            instance = registry.CreateInstance(name);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is kept. The instance stays null, so every property
            // of this control gets a null default.
            noteParts = $"defaults unavailable: constructing one threw {ex.GetType().Name}";
        }

        var properties = new List<ControlPropertyInfo>();
        // GetProperties includes inherited public properties, which is why Inherited is filled in
        // below.
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(PropertyValues.IsSupported)
            .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            var (kind, enumValues, nullable) = Kind(prop.PropertyType);
            var aliases = Aliases(prop.PropertyType);

            JsonElement? defaultValue = null;
            if (instance is not null)
            {
                // A getter that throws loses only its own default; the other properties are still
                // read.
                try
                {
                    object? value = prop.GetValue(instance);
                    // Bounds is published with the authored size request rather than the laid-out size.
                    if (prop.Name == "Bounds")
                        value = SKRect.Create(instance.Bounds.Left, instance.Bounds.Top,
                            instance.SizeRequest.Width, instance.SizeRequest.Height);
                    defaultValue = PropertyValues.ToJson(value);
                }
                catch (Exception)
                {
                    defaultValue = null;
                }
            }

            // False flags are stored as null so the WhenWritingNull option omits them. ReadOnly is
            // true when there is no setter or the setter is not public.
            properties.Add(new ControlPropertyInfo
            {
                Name = PropertyValues.CamelCase(prop.Name),
                Type = kind,
                Nullable = nullable ? true : null,
                Enum = enumValues,
                Aliases = aliases,
                ReadOnly = prop.SetMethod is not { IsPublic: true } ? true : null,
                Inherited = prop.DeclaringType == type ? null : prop.DeclaringType?.Name,
                Default = defaultValue,
                Description = prop.GetCustomAttribute<DescriptionAttribute>()?.Description,
            });
        }

        // The two superseded fields come from the same attribute, so they are either both absent
        // or both read from it.
        return new ControlInfo
        {
            Name = name,
            Category = category,
            BaseType = type.BaseType?.Name ?? "",
            Assembly = type.Assembly.GetName().Name ?? "",
            SlotHost = typeof(IMarkupChildren).IsAssignableFrom(type) ? true : null,
            DynamicProperties = typeof(IDynamicMarkupProperties).IsAssignableFrom(type) ? true : null,
            Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description,
            SupersededBy = type.GetCustomAttribute<SupersededByAttribute>()?.Successor,
            SupersededReason = type.GetCustomAttribute<SupersededByAttribute>()?.Reason,
            Note = noteParts,
            Properties = properties,
        };
    }

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped first, so int? yields ("int", null, true). List kinds always
    /// report false because a list is a reference type and never has an underlying type. Unknown
    /// types fall back to their CLR name.
    /// </summary>
    private static (string Kind, IReadOnlyList<string>? Enum, bool Nullable) Kind(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        bool nullable = underlying is not null;
        type = underlying ?? type;

        if (type == typeof(string)) return ("string", null, nullable);
        if (type == typeof(bool)) return ("bool", null, nullable);
        if (type == typeof(int)) return ("int", null, nullable);
        if (type == typeof(float) || type == typeof(double)) return ("number", null, nullable);
        if (type.IsEnum)
        {
            var values = new List<string>();
            // Enum members are published camel-cased, matching how property names are written.
            values.AddRange(Enum.GetNames(type).Select(PropertyValues.CamelCase));
            return ("enum", values, nullable);
        }
        if (type == typeof(SKColor)) return ("color", null, nullable);
        if (type == typeof(SKRect)) return ("rect", null, nullable);
        if (type == typeof(DateTime)) return ("dateTime", null, nullable);
        if (type == typeof(DateOnly)) return ("date", null, nullable);
        if (type == typeof(TimeOnly)) return ("time", null, nullable);
        if (type == typeof(List<string>)) return ("string[]", null, false);
        if (type == typeof(List<GridLength>)) return ("tracks", null, false);
        // A model list is reported as its element type name plus "[]".
        if (PropertyValues.IsModelList(type))
            return (type.GetGenericArguments()[0].Name + "[]", null, false);

        return (type.Name, null, nullable);
    }

    /// <summary>
    /// An enum-shaped property whose spelling is layered on top of the full type: the glyph set is
    /// the only one. Material Icons identifiers are the recognised aliases.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? Aliases(Type type)
    {
        // IconGlyph? is treated the same as IconGlyph.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type != typeof(IconGlyph))
            return null;

        // Material name to the canonical declared spelling
        return IconGlyphNames.MaterialNames
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => PropertyValues.CamelCase(kv.Value.ToString()), StringComparer.Ordinal);
    }

    /// <summary>
    /// Indented output with camel-case names and null members omitted; the null-as-absent flags
    /// depend on this setting.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public static string ToJson(ControlInventoryDocument document)
        => JsonSerializer.Serialize(document, Options);
}

/// <summary>
/// The counts are stored next to the list so a reader need not recount; Build sets them from the
/// same list.
/// </summary>
public sealed class ControlInventoryDocument
{
    public string GeneratedBy { get; init; } = "";
    public string ToolkitVersion { get; init; } = "";
    public int ControlCount { get; init; }
    public int PropertyCount { get; init; }
    public IReadOnlyList<ControlInfo> Controls { get; init; } = Array.Empty<ControlInfo>();
}

public sealed class ControlInfo
{
    public string Name { get; init; } = "";
    public string? Category { get; init; }
    public string BaseType { get; init; } = "";
    public string Assembly { get; init; } = "";
    public bool? SlotHost { get; init; }
    public bool? DynamicProperties { get; init; }
    public string? Description { get; init; }
    public string? SupersededBy { get; init; }
    public string? SupersededReason { get; init; }
    public string? Note { get; init; }
    public IReadOnlyList<ControlPropertyInfo> Properties { get; init; } = Array.Empty<ControlPropertyInfo>();
}

/// <summary>
/// In this type and ControlInfo, a bool? that is null means false, and only true is written out.
/// </summary>
public sealed class ControlPropertyInfo
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool? Nullable { get; init; }
    public IReadOnlyList<string>? Enum { get; init; }
    public IReadOnlyDictionary<string, string>? Aliases { get; init; }
    public bool? ReadOnly { get; init; }
    public string? Inherited { get; init; }
    /// <summary>
    /// Null when the control could not be built or this property's getter threw; JsonElement holds
    /// any value shape PropertyValues.ToJson produces.
    /// </summary>
    public JsonElement? Default { get; init; }
    public string? Description { get; init; }
}
