using System.Reflection;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// Writes a form back out. Only properties that differ from a fresh instance of their type are
/// emitted, so a parsed form that is not modified round-trips with an empty diff. Which properties
/// are written at all is <c>PropertyValues.IsSupported</c>'s decision.
/// </summary>
public sealed class FormWriter
{
    private readonly ControlRegistry _registry;
    /// <summary>
    /// Holds one fresh instance per type name, keyed without regard to case. It is the baseline
    /// that values are compared against.
    /// </summary>
    private readonly Dictionary<string, UiElement> _defaults;

    public FormWriter(ControlRegistry? registry = null)
    {
        _registry = registry ?? ControlRegistry.Default;
        _defaults = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Live control -> name, for controls named by the host outside the markup, written as each
    /// node's <c>Name</c>.
    /// </summary>
    public FormDocument Write(UiElement root,
        IReadOnlyDictionary<UiElement, string>? names = null) => Write(root, names, null);

    /// <summary>
    /// A form under a layout. The layout is written beside the root, and under a pattern the
    /// children of a grid are written as cell-placed: their bounds keep only their requested size.
    /// </summary>
    public FormDocument Write(UiElement root,
        IReadOnlyDictionary<UiElement, string>? names, FormLayout? layout) =>
        new()
        {
            Root = WriteNode(root, names, cellPlaced: false, onPattern: layout?.Pattern is { Length: > 0 }),
            Layout = layout,
        };

    public string WriteJson(UiElement root, IReadOnlyDictionary<UiElement, string>? names = null) =>
        FormJson.Serialize(Write(root, names));

    /// <summary>A form under a layout, written back out the way it was written.</summary>
    public string WriteJson(UiElement root, IReadOnlyDictionary<UiElement, string>? names,
        FormLayout layout) => FormJson.Serialize(Write(root, names, layout));

    /// <summary>
    /// The bindings a form instance was built with, per control, to be written back out.
    /// </summary>
    public IReadOnlyDictionary<UiElement, IReadOnlyDictionary<string, string>>? Bindings { get; set; }

    /// <summary>
    /// The token names a form resolved its colours through, per control and property. A colour
    /// that still matches its token is written as the token name.
    /// </summary>
    public IReadOnlyDictionary<UiElement, IReadOnlyDictionary<string, string>>? Tokens { get; set; }

    private MarkupNode WriteNode(UiElement element, IReadOnlyDictionary<UiElement, string>? names,
        bool cellPlaced = false, bool onPattern = false)
    {
        var clrType = element.GetType();
        // An element that reports its own wire type is written under that name. The fallback is
        // the registered name, and none is an error rather than a nameless node.
        var type = (element as ICustomMarkupType)?.MarkupTypeName
            ?? _registry.NameOf(clrType)
            ?? throw new MarkupException(
                clrType.FullName + " is not registered, so it cannot be written. Register it on the ControlRegistry.", null);

        // Each type is created once, on first use, and kept for the writer's lifetime.
        if (!_defaults.TryGetValue(type, out var defaults)) _defaults[type] = defaults = _registry.CreateInstance(type);

        var node = new MarkupNode { Type = type, Name = names?.GetValueOrDefault(element) };

        // The bindings are copied as given, whatever the property values are.
        if (Bindings?.TryGetValue(element, out var bindings) == true)
            foreach (var (property, member) in bindings) node.Bindings[property] = member;

        foreach (var property in clrType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!PropertyValues.IsSupported(property)) continue;

            var value = property.GetValue(element);

            // Bounds is written as the node's position with the size it asked for, not the size it
            // was arranged to.
            if (property.Name == nameof(UiElement.Bounds))
            {
                // Example: an element arranged at 10,20 as 300×40 that requested 200×0 is written
                // as 10,20 with size 200×0.
                value = SKRect.Create(element.Bounds.Left, element.Bounds.Top, element.SizeRequest.Width, element.SizeRequest.Height);
                if (cellPlaced)
                {
                    // A child the parent's cells lay out keeps only its size, and none at all when
                    // it requested none.
                    var size = element.SizeRequest;
                    // An empty request leaves Bounds out of the node entirely.
                    if (size.IsEmpty) continue;
                    value = SKRect.Create(0, 0, size.Width, size.Height);
                }
            }

            // A property holding a resolved token persists as the token name, not the colour, as
            // long as the token still resolves to that colour.
            if (value is SKColor resolved
                && Tokens?.TryGetValue(element, out var named) == true
                && named.TryGetValue(property.Name, out var name)
                && FormInstance.TokenColor(name) is { } token
                && token == resolved)
            {
                node.Properties[PropertyValues.CamelCase(property.Name)] = PropertyValues.ToJson(name);
                continue;
            }

            // A value equal to the fresh instance's is omitted. This is what gives an unmodified
            // form an empty diff.
            if (PropertyValues.AreEqual(value, property.GetValue(defaults))) continue;

            node.Properties[PropertyValues.CamelCase(property.Name)] = PropertyValues.ToJson(value);
        }

        // Properties carried at runtime, which reflection cannot see: written when they differ
        // from the default instance's.
        if (element is IDynamicMarkupProperties dynamic)
        {
            var defaultDynamic = (defaults as IDynamicMarkupProperties)?.GetProperties()
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, System.Text.Json.JsonElement>();
            foreach (var (key, value) in dynamic.GetProperties())
            {
                // Dynamic keys match without regard to case. Values are compared by their raw JSON
                // text.
                if (defaultDynamic.TryGetValue(key, out var def) && def.GetRawText() == value.GetRawText())
                    continue;
                node.Properties[key] = value;
            }
        }

        // Plain children are written only when a fresh instance has none, so children a control
        // builds for itself are not written back. Types that are not publicly visible are skipped.
        if (element is IMarkupChildren hasChildren)
            foreach (var child in hasChildren.MarkupChildren)
                node.Children.Add(WriteNode(child, names, onPattern && element is Grid, onPattern));
        else if (defaults.Children.Count == 0)
            foreach (var child in element.Children)
                if (child.GetType().IsVisible)
                    node.Children.Add(WriteNode(child, names, onPattern && element is Grid, onPattern));

        return node;
    }
}
