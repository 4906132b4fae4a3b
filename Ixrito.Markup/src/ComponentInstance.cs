using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>A component placed where it is used — the markup splice.</summary>
/// <remarks>
/// <para>
/// A <c>ContentPanel</c>'s Content is its single child, and any element can accept its markup
/// children — so <c>&lt;UI.ContentPanel&gt; &lt;RecordHeader Table="CUSTOMER" ... /&gt; &lt;/UI.ContentPanel&gt;</c>
/// is a header containing what that component's document describes.
/// </para>
/// </remarks>
public class ComponentInstance : UiElement, ICustomMarkupType, IDynamicMarkupProperties
{
    /// <summary>
    /// Null when built around plain content; every input, output, event and theme path then
    /// resolves to nothing.
    /// </summary>
    private readonly FormInstance? _component;
    private readonly List<ComponentInput>  _inputs;
    private readonly List<ComponentOutput> _outputs;
    private readonly List<ComponentEvent>  _events;
    /// <summary>
    /// The theme the component's tokens were last applied for; ReTheme skips work while this still
    /// matches the current theme.
    /// </summary>
    private ThemeData? _themedFor;

    /// <summary>How many input writes this instance has taken.</summary>
    public int Writes { get; private set; }

    /// <summary>
    /// Names of inputs written through a setter, compared case-insensitively so differently cased
    /// writes of one input count once.
    /// </summary>
    private readonly HashSet<string> _setInputs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Wraps content that is not a component document: no inputs, outputs or events, so every
    /// lookup by name finds nothing.
    /// </summary>
    public ComponentInstance(string componentName, UiElement content)
    {
        ComponentName = componentName;
        Content = content;
        _inputs = new();
        _outputs = new();
        _events = new();
        Children.Add(content);
    }

    /// <summary>A component from a <b>component document</b> — what the palette places; wired inputs.</summary>
    public ComponentInstance(
        string componentName, FormInstance component,
        IEnumerable<ComponentInput>? inputs = null,
        IEnumerable<ComponentOutput>? outputs = null,
        IEnumerable<ComponentEvent>? events = null)
    {
        ComponentName = componentName;
        _component = component;
        Content = component.Root;
        _inputs  = inputs?.ToList() ?? new();
        _outputs = outputs?.ToList() ?? new();
        _events  = events?.ToList() ?? new();
        Children.Add(component.Root);

        // Implicit inputs are added after the declared list is copied, so they are given the
        // declared inputs to check against.
        _inputs.AddRange(ComponentContractRules.ImplicitInputs(component.Named, _inputs));

        // A declared default fills a property the author left unwired; an explicit input value overrides it afterwards.
        foreach (var input in _inputs)
            if (input.Default is { } value && ResolveInput(input) is { } target)
            {
                // Defaults go through the same conversion as markup values but do not count as
                // writes and are not added to the set inputs.
                PropertyValues.Apply(target.Target, target.Property, value);
                AbsentWhenEmpty(target);
            }
    }

    /// <summary>
    /// A declared default is a real value, but an <b>absent</b> one: a button's empty text makes it
    /// measure as a glyph's worth of empty space the layout still spends. <c>Visible</c> is the
    /// runtime's own absence, so a glyph-less button with empty text is hidden.
    /// </summary>
    private static void AbsentWhenEmpty((UiElement Target, PropertyInfo Property) target)
    {
        // Only a glyph-less button's Text is treated this way; "" hides it, and any non-empty text
        // shows it again.
        if (target.Target is Button { Glyph: IconGlyph.None } button && target.Property.Name == nameof(Button.Text))
            button.IsVisible = button.Text.Length > 0;
    }

    /// <summary>The referenced component's markup name (its file stem, PascalCase).</summary>
    [Description("The referenced component's markup name (its file stem, PascalCase).")]
    public string ComponentName { get; }

    /// <summary>The inflated component root (regenerated from the component document, never serialized).</summary>
    [Description("The inflated component root (regenerated from the component document, never serialized).")]
    public UiElement Content { get; }

    /// <summary>The component's declared inputs, in declaration order.</summary>
    [Description("The component's declared inputs, in declaration order.")]
    public IReadOnlyList<ComponentInput> Inputs => _inputs;

    /// <summary>The component's outputs — read lenses onto element properties, in declaration order.</summary>
    [Description("The component's outputs — read lenses onto element properties, in declaration order.")]
    public IReadOnlyList<ComponentOutput> Outputs => _outputs;

    /// <summary>The events the component forwards, in declaration order.</summary>
    [Description("The events the component forwards, in declaration order.")]
    public IReadOnlyList<ComponentEvent> Events => _events;

    /// <summary>Reads an output by name (json shaped exactly like an input's) — the 'read values into the agent's context' half.</summary>
    public JsonElement? GetOutput(string name)
    {
        var output = _outputs.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        if (output is null || _component is null) return null;
        // ReadsFrom is "Element.Property"; a dot first or last, or none at all, means it does not
        // resolve, and the output reads as null.
        var dot = output.ReadsFrom.IndexOf('.');
        if (dot <= 0 || dot >= output.ReadsFrom.Length - 1) return null;
        if (!_component.Named.TryGetValue(output.ReadsFrom[..dot], out var target)) return null;
        var property = target.GetType().GetProperty(
            output.ReadsFrom[(dot + 1)..], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return property is null ? null : PropertyValues.ToJson(property.GetValue(target));
    }

    string ICustomMarkupType.MarkupTypeName => ComponentName;

    public FormInstance? Component => _component;

    private (UiElement Target, PropertyInfo Property)? ResolveInput(ComponentInput input)
    {
        if (_component is null) return null;
        // Same "Element.Property" shape as outputs: "Header.Text" splits into element "Header" and
        // property "Text", matched case-insensitively.
        var dot = input.BindsTo.IndexOf('.');
        if (dot <= 0 || dot >= input.BindsTo.Length - 1) return null;

        var named = input.BindsTo[..dot];
        var property = input.BindsTo[(dot + 1)..];
        if (!_component.Named.TryGetValue(named, out var target)) return null;

        return target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is { } prop
            ? (target, prop)
            : null;
    }

    /// <summary>Sets one declared input, through the property it binds to (<see cref="PropertyValues.Apply"/>) — the same path markup's own values take.</summary>
    public void SetInput(string name, JsonElement value)
    {
        // An unknown input name throws here, unlike GetInput and the Try setters, which report it
        // without throwing.
        var input = _inputs.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new MarkupException($"{ComponentName} has no input '{name}'.");
        if (ResolveInput(input) is not { } target)
            throw new MarkupException($"{ComponentName}.{name} binds to '{input.BindsTo}', which does not resolve.");
        PropertyValues.Apply(target.Target, target.Property, value);
        AbsentWhenEmpty(target);
        // Stores the declared spelling rather than the caller's, so GetProperties reports the name
        // exactly as declared.
        _setInputs.Add(input.Name);
        Writes++;
    }

    /// <summary>Reads one declared input's current value (its widget per <c>Ixrito.Markup.PropertyValues</c>, the same serialization the document uses).</summary>
    public JsonElement? GetInput(string name)
    {
        var input = _inputs.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        if (input is null) return null;
        if (ResolveInput(input) is not { } target) return null;
        return PropertyValues.ToJson(target.Property.GetValue(target.Target));
    }

    /// <summary>
    /// Sets an input from its <c>ToString</c> text — a color, an enum, a bool, an int or float or double or a plain string —
    /// so the authoring surface is one box, Enter, no JSON literal to write. Reaches the same target a
    /// declared input does; <paramref name="error"/> carries the exception when the text does not parse.
    /// </summary>
    public bool TrySetInputFromText(string name, string text, out string? error)
    {
        error = null;
        try
        {
            var input = _inputs.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (input is null || ResolveInput(input) is not { } target) { error = $"input '{name}' does not resolve"; return false; }
            // A nullable property parses as its underlying type, so "3" sets an int? to 3; text
            // never produces null.
            var type = Nullable.GetUnderlyingType(target.Property.PropertyType) ?? target.Property.PropertyType;
            var value = type switch
            {
                _ when type == typeof(string)  => (object?)text,
                _ when type == typeof(bool)    => bool.Parse(text),
                _ when type == typeof(int)     => int.Parse(text),
                _ when type == typeof(float)   => float.Parse(text),
                _ when type == typeof(double)  => double.Parse(text),
                _ when type.IsEnum             => Enum.Parse(type, text, ignoreCase: true),
                _ when type == typeof(SKColor) => SKColor.Parse(text),
                _ => throw new MarkupException($"inputs of type {type.Name} need JSON, not text"),
            };
            // Sets the property directly rather than through PropertyValues.Apply, so only the
            // parse above converts the text.
            target.Property.SetValue(target.Target, value);
            // Empty text on a glyph-less button hides it here, the same as a declared default
            // would.
            AbsentWhenEmpty((target.Target, target.Property));
            _setInputs.Add(input.Name);
            Writes++;
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>Sets an input from an already-parsed value (the agent path) — a scalar straight onto the property, or a list
    /// filled in place (markup's own repeated-element semantics, e.g. Records).</summary>
    public bool TrySetInputValue(string name, object? value, out string? error)
    {
        error = null;
        try
        {
            var input = _inputs.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (input is null || ResolveInput(input) is not { } target) { error = $"input '{name}' does not resolve"; return false; }
            var type = target.Property.PropertyType;
            // An assignable value replaces the property outright, and null is always assigned; any
            // other value falls through to filling an existing list in place.
            if (target.Property.CanWrite && (value is null || type.IsInstanceOfType(value)))
                target.Property.SetValue(target.Target, value);
            else if (Fill(target.Property.GetValue(target.Target), value) is { } filled)
            {
                // Reaching here means the target is a list but the value is not a sequence; a
                // string counts as not a sequence.
                if (!filled) { error = $"input '{name}' is a list; {value?.GetType().Name ?? "null"} is not"; return false; }
            }
            else { error = $"input '{name}' takes {type.Name}, not {value?.GetType().Name ?? "null"}"; return false; }
            AbsentWhenEmpty(target);
            _setInputs.Add(input.Name);
            Writes++;
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>Replaces <paramref name="target"/>'s elements with <paramref name="value"/>'s; null when the target is not a list, false when the value is not a sequence.</summary>
    private static bool? Fill(object? target, object? value)
    {
        // A read-only list property is still filled through its current instance, which is how
        // repeated elements such as Records are set.
        if (target is not System.Collections.IList list) return null;
        if (value is not System.Collections.IEnumerable items || value is string) return false;
        // The list is cleared before anything is added, so an exception from Add partway through
        // leaves it partly filled.
        list.Clear();
        foreach (var item in items) list.Add(item);
        return true;
    }

    bool IDynamicMarkupProperties.TrySetProperty(string name, JsonElement value)
    {
        // False lets the markup reader handle an undeclared name some other way; a declared input
        // that does not resolve still throws from SetInput.
        if (!_inputs.Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
        SetInput(name, value);
        return true;
    }

    IEnumerable<KeyValuePair<string, JsonElement>> IDynamicMarkupProperties.GetProperties()
    {
        // Only inputs an agent actually set — a declared input's unset default is not the instance's data.
        foreach (var input in _inputs)
            if (_setInputs.Contains(input.Name) && GetInput(input.Name) is { } value)
                yield return new(input.Name, value);
    }

    /// <summary>
    /// Subscribes a host handler to one of the component's declared events, forwarded to the element
    /// the event was declared on. Returns the unsubscribe action, or null when the event is undeclared
    /// or the shape does not line up.
    /// </summary>
    public Action? Subscribe(string eventName, Action handler)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventName);
        ArgumentNullException.ThrowIfNull(handler);
        var declared = _events.FirstOrDefault(e => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
        if (declared is null) return null;
        // Split with a limit of 2 keeps anything after the first dot together as the event name.
        var path = declared.RaisedBy.Split('.', 2);
        if (path.Length != 2 || _component is null) return null;
        if (!_component.Named.TryGetValue(path[0], out var source)) return null;

        var info = source.GetType().GetEvent(path[1], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        var handlerType = info?.EventHandlerType;
        if (handlerType is null) return null;

        // The host's parameterless Action is wrapped in a delegate of the event's own type,
        // because AddEventHandler needs that exact type.
        var forward = MakeForward(handlerType, handler);
        info!.AddEventHandler(source, forward);
        // The returned action removes this same delegate; calling it again has no further effect.
        return () => info.RemoveEventHandler(source, forward);
    }

    /// <summary>The names of the component's declared events, in declaration order.</summary>
    public IReadOnlyList<string> EventNames
    {
        get
        {
            var result = new List<string>();
            result.AddRange(_events.Select(e => e.Name));
            return result;
        }
    }

    /// <summary>A delegate of the handler's own type that forwards to a <see cref="Action"/>.</summary>
    private static Delegate MakeForward(Type handlerType, Action handler)
    {
        // One parameter for each parameter of the event's Invoke, so (sender, args) handlers fit;
        // the arguments are accepted and ignored.
        var parameters = handlerType.GetMethod("Invoke")!
            .GetParameters()
            .Select(p => Expression.Parameter(p.ParameterType))
            .ToArray();
        var call = Expression.Call(Expression.Constant(handler), typeof(Action).GetMethod(nameof(Action.Invoke))!);
        return Expression.Lambda(handlerType, call, parameters).Compile();
    }

    [Description("Report the component's own height rather than the bounds this instance was given — for an instance inside a ScrollView.")]
    public bool AutoSize { get; set; }

    /// <summary>
    /// The component's tokens read the theme the moment they were applied, and each component instance
    /// captures its own <c>FormInstance</c> — both of which outlive a theme switch. Without this, a
    /// tokened property of a component inflated before the switch keeps the colour it had then.
    /// Re-reading on the next layout pass keeps it following the current theme.
    /// </summary>
    private void ReTheme()
    {
        // The reference comparison means each theme object is reapplied once; switching back to an
        // earlier theme object reapplies it too.
        if (_component is null || ReferenceEquals(_themedFor, Theme.Current)) return;
        _themedFor = Theme.Current;
        foreach (var (target, tokens) in _component.Tokens)
            foreach (var (name, key) in tokens)
                if (FormInstance.TokenColor(key) is { } color
                    && target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) is { CanWrite: true } property)
                    property.SetValue(target, color);
    }

    public override void Layout()
    {
        ReTheme();
        // Content is arranged before the base layout, so Content.Bounds is final when AutoSize
        // reads its height.
        Content.Arrange(Bounds);
        base.Layout();
        // Keeps the given left, top and width, and takes only the height from the content.
        if (AutoSize) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Content.Bounds.Height));
    }

    protected override void OnDraw(SKCanvas canvas) { }
}
