/*
 * Converts property values between CLR objects and JsonElement for markup. IsSupported picks the
 * reflected properties that take part: settable properties of a scalar kind, or getter-only lists
 * that are refilled in place. ToJson writes values out, and FromJson with Apply/ApplyTo reads them
 * back. Model-list entries are written as objects holding only the properties that differ from a
 * freshly constructed instance; that instance is cached per type in ModelDefaults under a lock.
 * AreEqual compares lists by content, so callers can diff values against defaults the same way
 * SerializeModel does.
 */
namespace Ixrito.Markup;

using System.Reflection;
using System.Text.Json;

/// <summary>The supported JSON encodings of property values: scalars, skia colors ("#AARRGGBB" or "$token:Name"), <see cref="IconGlyph"/>/enum names, grid track lists (<c>["*", "2*", "120"]</c>), string lists, and lists of simple models.</summary>
internal static class PropertyValues
{
    /// <summary>
    /// Indexers and write-only properties are excluded. A public setter means the whole value is
    /// replaced, so only scalar kinds qualify; otherwise the property must be one of the list
    /// shapes that ApplyTo clears and refills in place.
    /// </summary>
    public static bool IsSupported(PropertyInfo property)
    {
        if (property.GetIndexParameters().Length != 0 || !property.CanRead)
        {
            return false;
        }

        if (property.SetMethod is { IsPublic: true })
        {
            return IsSupportedValueType(property.PropertyType);
        }

        return property.PropertyType == typeof(List<string>) || property.PropertyType == typeof(List<GridLength>) || IsModelList(property.PropertyType);
    }

    /// <summary>Simple data classes (public, no-arg constructor, own assembly, not <see cref="UiElement"/>s) can be model-list entries.</summary>
    internal static bool IsModelType(Type type)
    {
        // The no-arg constructor is required because SerializeModel and DeserializeModel both call
        // Activator.CreateInstance on the type.
        return type.IsClass
            && !type.IsAbstract
            && type != typeof(string)
            && type.Assembly == typeof(UiElement).Assembly
            && !typeof(UiElement).IsAssignableFrom(type)
            && type.GetConstructor(Type.EmptyTypes) != null;
    }

    internal static bool IsModelList(Type type)
    {
        // Only exactly List<T> matches, not subclasses or other IList types; the element type is
        // read from the first generic argument.
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && IsModelType(type.GetGenericArguments()[0]);
    }

    private static bool IsSupportedValueType(Type type)
    {
        // Unwrapping Nullable makes int? count as int, and likewise for every other listed struct.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
            || type == typeof(double) || type.IsEnum || type == typeof(SkiaSharp.SKColor) || type == typeof(SkiaSharp.SKRect) || type == typeof(DateTime)
            || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(GridLength);
    }

    private static bool CanWrite(object? entry)
    {
        // Checks that an entry of an arbitrary list can be written by ToJson; null entries are
        // accepted and become JSON null.
        return entry == null || IsSupportedValueType(entry.GetType()) || IsModelType(entry.GetType());
    }

    public static JsonElement ToJson(object? value)
    {
        // Case order matters: List<string> and model lists must be tested before the general IList
        // cases, because model entries would also pass CanWrite.
        switch (value)
        {
            case null:
                return JsonSerializer.SerializeToElement<object?>(null);
            case string text:
                return JsonSerializer.SerializeToElement(text);
            case bool flag:
                return JsonSerializer.SerializeToElement(flag);
            case int integer:
                return JsonSerializer.SerializeToElement(integer);
            case float real:
                return JsonSerializer.SerializeToElement(real);
            case double real:
                return JsonSerializer.SerializeToElement(real);
            case Enum enumValue:
                // Enums are written as camel-cased names, e.g. Center becomes "center"; FromJson
                // reads that back because Enum.Parse ignores case.
                return JsonSerializer.SerializeToElement(CamelCase(enumValue.ToString()));
            case SkiaSharp.SKColor color:
                // A color set through "$token:Name" is written here as its resolved value, so the
                // token reference is not kept on a round trip.
                return JsonSerializer.SerializeToElement(color.ToString());
            case SkiaSharp.SKRect rect:
                return JsonSerializer.SerializeToElement(FormatRect(rect));
            case DateTime dateTime:
                // The "O" round-trip format pairs with RoundtripKind parsing in FromJson, so the
                // DateTimeKind survives.
                return JsonSerializer.SerializeToElement(dateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            case DateOnly date:
                return JsonSerializer.SerializeToElement(date.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            case TimeOnly time:
                return JsonSerializer.SerializeToElement(time.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            case List<string> strings:
                return JsonSerializer.SerializeToElement(strings);
            case GridLength track:
                return JsonSerializer.SerializeToElement(FormatGridLength(track));
            case List<GridLength> tracks:
                return JsonSerializer.SerializeToElement(tracks.Select(FormatGridLength).ToList());
            case System.Collections.IList models when IsModelList(models.GetType()):
                return SerializeModels(models);
            case System.Collections.IList list when list.Cast<object?>().All(CanWrite):
                // Each entry is converted recursively, so a list of ints becomes a JSON array of
                // numbers.
                return JsonSerializer.SerializeToElement(list.Cast<object?>().Select(ToJson).ToList());
        }

        // value is non-null here because the null case returned earlier.
        throw new MarkupException($"Values of type {value.GetType().Name} cannot be written to markup.");
    }

    /// <summary>
    /// One default-constructed instance per model type, used as the baseline that SerializeModel
    /// diffs against. It is shared across callers, hence the lock around it.
    /// </summary>
    private static readonly Dictionary<Type, object?> ModelDefaults = [];

    private static JsonElement SerializeModels(System.Collections.IList models)
    {
        // Defaults and properties come from the list's declared element type, not from each
        // entry's runtime type.
        var modelType = models.GetType().GetGenericArguments()[0];
        var entries = new List<Dictionary<string, JsonElement>>();
        foreach (var model in models)
        {
            entries.Add(SerializeModel(model, modelType));
        }

        return JsonSerializer.SerializeToElement(entries);
    }

    /// <summary>
    /// Writes only properties whose values differ from the cached default. For example, a model
    /// whose Title defaults to "" but was set to "Run" gives {"title":"Run"}, and an untouched
    /// model gives {}. Names are camel-cased, and DeserializeModel matches them back ignoring case.
    /// </summary>
    private static Dictionary<string, JsonElement> SerializeModel(object model, Type modelType)
    {
        object? defaults;
        lock (ModelDefaults)
        {
            if (!ModelDefaults.TryGetValue(modelType, out defaults))
            {
                ModelDefaults[modelType] = defaults = Activator.CreateInstance(modelType);
            }
        }

        var entry = new Dictionary<string, JsonElement>();
        foreach (var property in modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // IsSupported drops indexers and unsupported types, and AreEqual compares nested lists
            // by content rather than by reference.
            if (IsSupported(property) && !AreEqual(property.GetValue(model), property.GetValue(defaults)))
            {
                entry[CamelCase(property.Name)] = ToJson(property.GetValue(model));
            }
        }

        return entry;
    }

    /// <summary>
    /// Starts from a fresh instance, so omitted properties keep their constructor defaults; this
    /// mirrors SerializeModel leaving them out. Unknown keys throw instead of being skipped.
    /// </summary>
    private static object? DeserializeModel(Type modelType, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new MarkupException($"A {modelType.Name} entry must be an object.");
        }

        var model = Activator.CreateInstance(modelType);
        foreach (var entry in value.EnumerateObject())
        {
            var property = modelType.GetProperty(entry.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
            ?? throw new MarkupException($"{modelType.Name} has no property '{entry.Name}'.");
            ApplyTo(model, property, entry.Value);
        }

        return model;
    }

    /// <summary>
    /// Public entry point limited to UiElement targets; ApplyTo also serves model entries inside
    /// DeserializeModel.
    /// </summary>
    public static void Apply(UiElement element, PropertyInfo property, JsonElement value)
    {
        ApplyTo(element, property, value);
    }

    /// <summary>
    /// A public setter wins and receives the converted value. Otherwise a getter-only list is
    /// cleared and refilled, so the object keeps its own list instance. A list getter that returns
    /// null fails the pattern and ends in the read-only error.
    /// </summary>
    private static void ApplyTo(object target, PropertyInfo property, JsonElement value)
    {
        if (property.SetMethod is { IsPublic: true })
        {
            property.SetValue(target, FromJson(property.PropertyType, value));
            return;
        }

        if (property.PropertyType == typeof(List<string>) && property.GetValue(target) is List<string> collection)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                throw new MarkupException($"'{property.Name}' expects an array of strings.");
            }

            collection.Clear();
            foreach (var entry in value.EnumerateArray())
            {
                // JSON null entries become empty strings; GetString throws on numbers or other
                // non-string kinds.
                collection.Add(entry.GetString() ?? "");
            }

            return;
        }

        if (property.PropertyType == typeof(List<GridLength>) && property.GetValue(target) is List<GridLength> tracks)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                throw new MarkupException($"'{property.Name}' expects an array of track sizes (\"*\", \"2*\", \"120\").");
            }

            tracks.Clear();
            foreach (var entry in value.EnumerateArray())
            {
                tracks.Add(ParseGridLength(entry.GetString() ?? ""));
            }

            return;
        }

        if (IsModelList(property.PropertyType) && property.GetValue(target) is System.Collections.IList models)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                throw new MarkupException($"'{property.Name}' expects an array of objects.");
            }

            // The element type comes from the declared property type, and each array entry must be
            // an object.
            var modelType = property.PropertyType.GetGenericArguments()[0];
            models.Clear();
            foreach (var entry in value.EnumerateArray())
            {
                models.Add(DeserializeModel(modelType, entry));
            }

            return;
        }

        throw new MarkupException($"'{property.Name}' is read-only.");
    }

    /// <summary>
    /// Null or missing JSON is accepted only for Nullable&lt;T&gt; and reference types. Numeric
    /// types take either a JSON number or a numeric string, so 12 and "12" both give 12. Strings
    /// are parsed with the invariant culture, so "1.5" works regardless of locale.
    /// </summary>
    public static object? FromJson(Type targetType, JsonElement value)
    {
        var underlying = Nullable.GetUnderlyingType(targetType);
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return underlying != null || !targetType.IsValueType ? null : throw new MarkupException($"null is not valid for {targetType.Name}.");
        }

        var type = underlying ?? targetType;
        if (type == typeof(string))
        {
            return value.GetString();
        }

        if (type == typeof(bool))
        {
            return value.GetBoolean();
        }

        if (type == typeof(int))
        {
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : int.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (type == typeof(float))
        {
            return value.ValueKind == JsonValueKind.Number ? value.GetSingle() : float.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (type == typeof(double))
        {
            return value.ValueKind == JsonValueKind.Number ? value.GetDouble() : double.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Tested before the general enum branch, so IconGlyph values go through
        // IconGlyphNames.TryParse instead of Enum.Parse.
        if (type == typeof(IconGlyph))
        {
            var name = value.GetString()!;
            return IconGlyphNames.TryParse(name, out var glyph) ? glyph : throw new MarkupException($"'{name}' is not a glyph. Use an IconGlyph member (plus, chevronDown, …) or its Material name (add, expand_more, …).");
        }

        if (type.IsEnum)
        {
            return Enum.Parse(type, value.GetString()!, ignoreCase: true);
        }

        if (type == typeof(SkiaSharp.SKColor))
        {
            var text = value.GetString();
            // "$token:Accent" yields the name "Accent", which is looked up case-sensitively on
            // ColorTokens. The token is resolved once, at load time, against Theme.Current.
            if (text != null && text.StartsWith("$token:", StringComparison.Ordinal))
            {
                var name = text["$token:".Length..];
                return typeof(ColorTokens).GetProperty(name, BindingFlags.Public | BindingFlags.Instance) is { PropertyType: var tokenType } token && tokenType == typeof(SkiaSharp.SKColor)
                    ? (SkiaSharp.SKColor)token.GetValue(Theme.Current.Color)!
                    : throw new MarkupException($"'{name}' is not a theme color token (see ColorTokens: Accent, AccentText, TextMuted, StatusPass, StatusPassText, StatusFail, …).");
            }

            return !SkiaSharp.SKColor.TryParse(text, out var color)
                ? throw new MarkupException($"'{text}' is not a color (expected #AARRGGBB hex or $token:Name).")
                : color;
        }

        if (type == typeof(GridLength))
        {
            return ParseGridLength(value.GetString()!);
        }

        if (type == typeof(SkiaSharp.SKRect))
        {
            return ParseRect(value.GetString()!);
        }

        if (type == typeof(DateTime))
        {
            return DateTime.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        if (type == typeof(DateOnly))
        {
            return DateOnly.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        if (type == typeof(TimeOnly))
        {
            return TimeOnly.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        }

        throw new MarkupException($"Properties of type {targetType.Name} are not supported by markup.");
    }

    /// <summary>Value equality for diffing an edited element's properties against its defaults — handles the non-primitive values above (equal model lists included).</summary>
    public static bool AreEqual(object? a, object? b)
    {
        if (a is List<string> x && b is List<string> y)
        {
            return x.SequenceEqual(y);
        }

        if (a is List<GridLength> x2 && b is List<GridLength> y2)
        {
            return x2.SequenceEqual(y2);
        }

        if (a is System.Collections.IList list && b is System.Collections.IList other && IsModelList(list.GetType()) && IsModelList(other.GetType()))
        {
            return list.Count == other.Count && ToJson(a).GetRawText() == ToJson(b).GetRawText();
        }

        return Equals(a, b);
    }

    public static string CamelCase(string name)
    {
        // Lowercases only the first character, e.g. "TextMuted" becomes "textMuted"; an empty name
        // is returned unchanged.
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>A track size's markup form: "auto", pixels ("120"), or a star factor ("*", "2*").</summary>
    public static string FormatGridLength(GridLength track)
    {
        // A star factor within 0.001 of 1 becomes "*", while 2 gives "2*" and 1.5 gives "1.5*".
        // The "0.##" format rounds to two decimals, so 0.333 is written "0.33"; 120 pixels is
        // written "120".
        return track.Type switch
        {
            GridUnitType.Star => Math.Abs(track.Value - 1) < 0.001f ? "*" : $"{track.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}*",
            GridUnitType.Auto => "auto",
            _ => track.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Parses a track size: "*", "2*", "auto", or pixels ("120").</summary>
    public static GridLength ParseGridLength(string text)
    {
        // Surrounding whitespace is ignored, and "auto" matches in any case. A bare "*" is handled
        // first because stripping its star would leave an empty string that cannot be parsed.
        // After that, "2*" gives Star(2) and "120" gives Pixels(120).
        var trimmed = text.Trim();
        if (trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return GridLength.Auto;
        }

        if (trimmed == "*")
        {
            return GridLength.Star(1);
        }

        if (trimmed.EndsWith('*'))
        {
            return float.TryParse(trimmed[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var factor)
                ? GridLength.Star(factor)
                : throw new MarkupException($"'{text}' is not a track size (expected \"*\", \"2*\", \"auto\", or pixels).");
        }

        return float.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pixels)
            ? GridLength.Pixels(pixels)
            : throw new MarkupException($"'{text}' is not a track size (expected \"*\", \"2*\", \"auto\", or pixels).");
    }

    /// <summary>
    /// Uses the x,y,width,height order (not left,top,right,bottom) to match SKRect.Create in
    /// ParseRect. Each value is rounded to two decimals.
    /// </summary>
    private static string FormatRect(SkiaSharp.SKRect rect)
    {
        return $"{rect.Left.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{rect.Top.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{rect.Width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)},"
            + $"{rect.Height.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    private static SkiaSharp.SKRect ParseRect(string text)
    {
        var parts = text.Split(',');
        // Exactly four comma-separated parts are required. NumberStyles.Float allows surrounding
        // whitespace, so "0, 0, 10, 20" parses.
        return parts.Length == 4 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
        && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
        && float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height)
            ? SkiaSharp.SKRect.Create(x, y, width, height)
            : throw new MarkupException($"'{text}' is not a rect (expected \"x,y,width,height\").");
    }
}
