using System.Reflection;
using System.Text.Json;

namespace Ixrito.Markup
{
    /// <summary>Discovery, validation and application of element properties.</summary>
    public static class MarkupProperties
    {
        // --- Discovery -------------------------------------------------

        /// <summary>The supported public instance property with this name, or null.</summary>
        public static PropertyInfo? Find(Type type, string name)
        {
            ArgumentNullException.ThrowIfNull(type);
            ArgumentException.ThrowIfNullOrEmpty(name);
            // IgnoreCase lets markup names like "bounds" find "Bounds"; properties the value
            // converter cannot handle count as absent.
            var property = type.GetProperty(
                name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property is not null && PropertyValues.IsSupported(property)
                ? property
                : null;
        }

        /// <summary>
        /// Whether a property can be bound from markup: real settable properties,
        /// plus dynamic properties on elements that support them.
        /// </summary>
        public static bool CanSet(UiElement element, string name)
        {
            ArgumentNullException.ThrowIfNull(element);
            var real = Find(element.GetType(), name);
            // Any element with dynamic properties accepts every name here, since the dynamic store
            // may take it even with no real property.
            return real?.SetMethod is { IsPublic: true } ||
                element is IDynamicMarkupProperties;
        }

        // --- Reading ---------------------------------------------------

        /// <summary>The property's current value as markup JSON; null when unreadable.</summary>
        public static JsonElement? Get(UiElement element, string name)
        {
            ArgumentNullException.ThrowIfNull(element);
            ArgumentException.ThrowIfNullOrEmpty(name);
            // Dynamic properties take precedence over a real property of the same name, matched
            // case-insensitively.
            if (element is IDynamicMarkupProperties dynamic)
            {
                var dynamicProperty = dynamic.GetProperties()
                    .FirstOrDefault(pair => string.Equals(
                        pair.Key, name, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on key-value pairs yields a default pair with a null key when
                // nothing matches.
                if (dynamicProperty.Key is not null)
                {
                    return dynamicProperty.Value;
                }
            }

            var property = Find(element.GetType(), name);
            if (property is null)
            {
                return null;
            }

            try
            {
                var value = property.GetValue(element);
                // A Bounds binding reads the element's position together
                // with its requested size.
                if (string.Equals(property.Name, "Bounds", StringComparison.Ordinal))
                {
                    // The reported rectangle takes position from Bounds but width and height from
                    // SizeRequest, so a 100 by 40 request at (10, 20) reads back as that size even
                    // before layout.
                    value = SkiaSharp.SKRect.Create(
                        element.Bounds.Left, element.Bounds.Top,
                        element.SizeRequest.Width, element.SizeRequest.Height);
                }

                return PropertyValues.ToJson(value);
            }
            catch (Exception)
            {
                // Any getter or conversion failure reads as unreadable rather than breaking the
                // caller.
                return null;
            }
        }

        // --- Writing ---------------------------------------------------

        /// <summary>Sets the property from JSON; null on success, else the reason.</summary>
        public static string? Set(UiElement element, string name, JsonElement value)
        {
            ArgumentNullException.ThrowIfNull(element);
            ArgumentException.ThrowIfNullOrEmpty(name);
            try
            {
                // The dynamic store gets the first chance; only if it declines is a real property
                // tried.
                if (element is IDynamicMarkupProperties dynamic &&
                    dynamic.TrySetProperty(name, value))
                {
                    return null;
                }

                var property = Find(element.GetType(), name);
                if (property is null)
                {
                    return
                        $"{element.GetType().Name} has no property '{name}'.";
                }

                PropertyValues.Apply(element, property, value);
                return null;
            }
            catch (MarkupException exception)
            {
                return exception.Message;
            }
            catch (Exception exception) when (
                exception is FormatException or OverflowException or ArgumentException)
            {
                return $"'{name}' cannot take that value: {exception.Message}";
            }
            catch (TargetInvocationException exception)
            {
                // A setter that throws arrives wrapped by reflection, so its own message is
                // preferred.
                return $"'{name}' refused that value: " +
                    (exception.InnerException?.Message ?? exception.Message);
            }
        }

        /// <summary>
        /// Sets the property from a text form: exact JSON is taken as JSON,
        /// anything else as a plain string.
        /// </summary>
        public static string? SetText(UiElement element, string name, string text)
        {
            ArgumentNullException.ThrowIfNull(element);
            ArgumentException.ThrowIfNullOrEmpty(name);
            return Set(element, name, TextAsJson(text));
        }

        /// <summary>Treats text as JSON when it is exact JSON, else as a string.</summary>
        public static JsonElement TextAsJson(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            try
            {
                // Text such as 12, true or "[1,2]" parses as JSON; plain words fail to parse and
                // become a string value.
                using var document = JsonDocument.Parse(text);
                // Cloned so the element outlives the disposed document.
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return ToJson(text);
            }
        }

        /// <summary>Converts a value to markup JSON.</summary>
        public static JsonElement ToJson(object? value) =>
            PropertyValues.ToJson(value);

        /// <summary>Converts JSON to the property's type.</summary>
        public static object? FromJson(Type targetType, JsonElement value)
        {
            ArgumentNullException.ThrowIfNull(targetType);
            return PropertyValues.FromJson(targetType, value);
        }

        /// <summary>Equality of two markup values, either possibly null.</summary>
        public static bool AreEqual(object? a, object? b) =>
            PropertyValues.AreEqual(a, b);

        /// <summary>Camel-cases a property name.</summary>
        public static string CamelCase(string name) => PropertyValues.CamelCase(name);

        /// <summary>Formats a grid track as text.</summary>
        public static string FormatTrack(GridLength track) =>
            PropertyValues.FormatGridLength(track);

        /// <summary>Parses text into a grid track.</summary>
        public static GridLength ParseTrack(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            return PropertyValues.ParseGridLength(text);
        }

        /// <summary>
        /// Whether a property was explicitly set on the element: its value
        /// differs from a fresh instance's default. Comparison is of
        /// markup JSON, so any value kind qualifies.
        /// </summary>
        public static bool IsSet(
            UiElement element, string name, UiElement freshInstance)
        {
            ArgumentNullException.ThrowIfNull(element);
            ArgumentNullException.ThrowIfNull(freshInstance);
            ArgumentException.ThrowIfNullOrEmpty(name);
            var current = Get(element, name);
            var fresh = Get(freshInstance, name);
            // Properties unreadable on either instance count as not set; comparison is of the raw
            // JSON text, so formatting differences count as different.
            return current is not null && fresh is not null &&
                current.Value.GetRawText() != fresh.Value.GetRawText();
        }
    }
}
