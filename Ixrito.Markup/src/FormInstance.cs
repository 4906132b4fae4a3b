namespace Ixrito.Markup;

using System.ComponentModel;
using System.Reflection;

/// <summary>
/// A loaded form: the element tree plus name → element and binding resolution.
/// </summary>
public sealed class FormInstance
{
    /// <summary>
    /// The lookup ignores case; the loader builds it with OrdinalIgnoreCase, so "ItemBox" and
    /// "itembox" are one name.
    /// </summary>
    private readonly Dictionary<string, UiElement> _named;
    /// <summary>
    /// Entries are keyed by element identity, and only bound elements appear.
    /// </summary>
    private readonly Dictionary<UiElement, IReadOnlyDictionary<string, string>> _bindings;
    private readonly Dictionary<UiElement, IReadOnlyDictionary<string, string>> _tokens;

    internal FormInstance(UiElement root, Form form, Dictionary<string, UiElement> named,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>>? bindings = null,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>>? tokens = null)
    {
        Root = root;
        Form = form;
        _named = named;
        // A missing map becomes an empty one, so the lookups never have to check for null.
        _bindings = bindings ?? new Dictionary<UiElement, IReadOnlyDictionary<string, string>>();
        _tokens = tokens ?? new Dictionary<UiElement, IReadOnlyDictionary<string, string>>();
    }

    /// <summary>The authored root element — what the document states and what saving writes back.</summary>
    [Description("The authored root element — what the document states and what saving writes back.")]
    public UiElement Root { get; }

    /// <summary>The hostable wrapper: the authored root plus the animation island. Mount this.</summary>
    [Description("The hostable wrapper: the authored root plus the animation island. Mount this.")]
    public Form Form { get; }

    /// <summary>Every element that declared a name, keyed case-insensitively.</summary>
    [Description("Every element that declared a name, keyed case-insensitively.")]
    public IReadOnlyDictionary<string, UiElement> Named => _named;

    /// <summary>Element → { property → entity attribute }, for every element the document bound.</summary>
    [Description("Element → { property → entity attribute }, for every element the document bound.")]
    public IReadOnlyDictionary<UiElement, IReadOnlyDictionary<string, string>> Bindings => _bindings;

    /// <summary>Element → { property → $token:Name }, for every colour the document wrote as a theme token.</summary>
    [Description("Element → { property → $token:Name }, for every colour the document wrote as a theme token.")]
    public IReadOnlyDictionary<UiElement, IReadOnlyDictionary<string, string>> Tokens => _tokens;

    /// <summary>
    /// The theme token that produced <paramref name="current"/> for this element and
    /// property, if any. A token wins only while this element's current colour is
    /// still exactly that token's present value; any other colour is an explicit
    /// authored/property value and returns null for token saving.
    /// </summary>
    public string? TokenFor(UiElement element, string property, SkiaSharp.SKColor current)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentException.ThrowIfNullOrEmpty(property);
        if (!_tokens.TryGetValue(element, out var toks) || !toks.TryGetValue(property, out var token))
        {
            return null;
        }

        // A token only counts while the colour still equals the token's current theme value. If
        // the theme changes, or the user edits the colour, the result is null and saving writes
        // the literal value.
        return TokenColor(token) == current ? token : null;
    }

    internal static SkiaSharp.SKColor? TokenColor(string token)
    {
        if (!token.StartsWith("$token:", StringComparison.Ordinal))
        {
            return null;
        }

        // The text after the 7-character "$token:" prefix names a public property on ColorTokens.
        // An unknown name, or a property that is not an SKColor, yields null, and null never
        // equals a real colour.
        var property = typeof(ColorTokens).GetProperty(token[7..], BindingFlags.Public | BindingFlags.Instance);
        return property is not null && property.PropertyType == typeof(SkiaSharp.SKColor)
            ? (SkiaSharp.SKColor?)property.GetValue(Theme.Current.Color)
            : null;
    }

    /// <summary>The attribute an element's property is bound to ("drives" or "reads"), or null.</summary>
    public string? BoundTo(UiElement element, string property)
        => _bindings.TryGetValue(element, out var props) && props.TryGetValue(property, out var attribute)
            ? attribute
            : null;

    /// <summary>
    /// Throws a MarkupException both when the name is missing and when the element has a different
    /// type, so callers get a message about the form instead of a null.
    /// </summary>
    public T Find<T>(string name) where T : UiElement
    {
        if (!Named.TryGetValue(name, out var element))
        {
            throw new MarkupException($"This form has no element named '{name}'.");
        }

        if (element is not T typed)
        {
            throw new MarkupException($"Element '{name}' is a {element.GetType().Name}, not a {typeof(T).Name}.");
        }

        return typed;
    }

    /// <summary>
    /// Renaming an element releases its old name first, so every element holds at most one name.
    /// Reusing a name held by a different element throws and changes nothing.
    /// </summary>
    public void SetName(UiElement element, string name)
    {
        if (_named.TryGetValue(name, out var owner) && owner != element)
        {
            throw new MarkupException($"Two elements are named '{name}'.");
        }

        RemoveName(element);
        _named[name] = element;
    }

    public string? RemoveName(UiElement element)
    {
        var name = NameOf(element);
        if (name is not null)
        {
            _named.Remove(name);
        }

        return name;
    }

    /// <summary>
    /// A linear scan over every name. A null result means the element has no name.
    /// </summary>
    public string? NameOf(UiElement element)
        => _named.FirstOrDefault(pair => pair.Value == element).Key;
}
