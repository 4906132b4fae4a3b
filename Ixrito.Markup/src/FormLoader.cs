namespace Ixrito.Markup;

using System.Reflection;
using System.Text.Json;

/// <summary>
/// Loads authored form documents into live <see cref="UiScene"/> trees. Element
/// construction goes through <see cref="ControlRegistry"/> so the runtime palette
/// is the single source of construction truth.
/// </summary>
public sealed class FormLoader
{
    private readonly ControlRegistry _registry;

    public FormLoader(ControlRegistry? registry = null)
    {
        // With no registry given, the loader uses the default palette. Every element is built
        // through this registry.
        _registry = registry ?? ControlRegistry.Default;
    }

    public FormInstance Load(FormDocument document)
    {
        var named = new Dictionary<string, UiElement>(StringComparer.OrdinalIgnoreCase);
        var bindings = new Dictionary<UiElement, IReadOnlyDictionary<string, string>>();
        var tokens = new Dictionary<UiElement, IReadOnlyDictionary<string, string>>();
        var root = LoadNode(document.Root, named, null, bindings: bindings, tokens: tokens);
        // A root that is already a Form is mounted as is. Any other root is wrapped, and Root
        // still points at the authored element.
        var form = root as Form ?? new Form { Content = root };
        return new FormInstance(root, form, named, bindings, tokens);
    }

    public FormInstance LoadJson(string json) => Load(FormJson.Deserialize(json));

    private UiElement LoadNode(MarkupNode node, Dictionary<string, UiElement> named) => LoadNode(node, named, null);

    private void LoadColumns(LineGrid grid, MarkupNode node, Dictionary<string, UiElement> named,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>> bindings,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>> tokens)
    {
        // Columns are rebuilt from the document alone, so any columns the grid created at
        // construction are dropped.
        grid.Columns.Clear();
        foreach (var column in node.Children)
        {
            // Each row rebuilds the column's body from its own prototype: the
            // attributes minus the column-only header/width, the children shared.
            var prototype = new MarkupNode { Type = column.Type, Name = column.Name };
            // "header" and "width" belong only to the column. If they stayed on the prototype,
            // building a cell would throw, because the cell type has no such property.
            foreach (var (key, value) in column.Properties)
            {
                if (key != "header" && key != "width")
                {
                    prototype.Properties[key] = value;
                }
            }
            prototype.Children.AddRange(column.Children);
            // With no string header, the column's name is used, or an empty header if it has none.
            // With no numeric width, the column takes one star share.
            grid.Columns.Add(new LineColumn
            {
                Header = column.Properties.TryGetValue("header", out var h) && h.ValueKind == JsonValueKind.String
                    ? h.GetString()!
                    : column.Name ?? "",
                Width = column.Properties.TryGetValue("width", out var w) && w.ValueKind == JsonValueKind.Number
                    ? GridLength.Pixels((float)w.GetDouble())
                    : GridLength.Star(1f),
                Cell = new ItemTemplate
                {
                    CreateItem = () => LoadNode(prototype, new Dictionary<string, UiElement>(StringComparer.Ordinal), null, bindings: bindings, tokens: tokens),
                    BindItem = (_, _, _) => { },
                },
            });
        }

        // Columns set after construction: rebuild once so the header strip and
        // layout see the final column set.
        grid.Rebuild();
    }

    private UiElement LoadNode(MarkupNode node, Dictionary<string, UiElement> named, UiElement? parent,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>>? bindings = null,
        Dictionary<UiElement, IReadOnlyDictionary<string, string>>? tokens = null)
    {
        // An unknown type fails inside the registry, before any binding or token is recorded for
        // it.
        var element = _registry.CreateInstance(node.Type);
        if (node.Bindings.Count > 0 && bindings is not null)
        {
            // The copy ignores case, so a binding looked up as "text" or "Text" finds the same
            // attribute.
            bindings[element] = new Dictionary<string, string>(node.Bindings, StringComparer.OrdinalIgnoreCase);
        }

        // A colour spelled as a theme token is remembered per (element, property):
        // saving it goes back to the spelling, so the colour stays themeable
        // instead of freezing into a literal the moment the form is re-saved.
        if (tokens is not null)
        {
            var tokenSpellings = node.Properties
                .Where(p => p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } s
                    && s.StartsWith("$token:", StringComparison.Ordinal))
                .ToDictionary(
                    p => element.GetType().GetProperty(p.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.Name ?? p.Key,
                    p => p.Value.GetString()!,
                    StringComparer.OrdinalIgnoreCase);
            if (tokenSpellings.Count > 0)
            {
                tokens[element] = tokenSpellings;
            }
        }

        // The animation island needs a registry to resolve a nested form's
        // instance by name; hand it ours.
        if (element is AnimationView islandHost)
        {
            islandHost.Registry = _registry;
        }
        // Properties are applied in document order. Property names ignore case, and a name the
        // type lacks may still be accepted by a dynamic-property element before it becomes an
        // error.
        foreach (var (property, value) in node.Properties)
        {
            var clr = element.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (clr is null)
            {
                if (element is IDynamicMarkupProperties dyn && dyn.TrySetProperty(property, value))
                {
                    continue;
                }
                throw new MarkupException($"{node.Type} has no property '{property}'.");
            }

            try
            {
                PropertyValues.Apply(element, clr, value);
            }
            catch (MarkupException)
            {
                // Errors already phrased in terms of the form pass through unchanged. Anything
                // else is rewrapped with the node type, the name and the property so the author
                // can find it.
                throw;
            }
            catch (Exception e)
            {
                throw new MarkupException($"{node.Type}{(node.Name is { Length: > 0 } ? " '" + node.Name + "'" : "")}.{clr.Name}: {e.Message}", e);
            }
        }

        // A caption or value control sizes to its content unless the document
        // stated its own "bounds": an explicit size always outranks sensing.
        if (element is Label or Button or TextBox or TextArea or NumericUpDown or DatePicker or ComboBox or CheckBox or ToggleSwitch
            && !StatesItsOwnBounds(node))
        {
            SetAutoSize(element);
        }

        if (parent is StackPanel && element is StackPanel panel && !StatesItsOwnBounds(node))
        {
            // A stack strip nested in a stack that the author didn't size yields
            // its extent to what its contents report. An explicit "bounds" still wins.
            panel.AutoSize = true;
        }

        // Names are registered before the children are built. A duplicate name in a descendant is
        // therefore caught against this ancestor too.
        if (!string.IsNullOrEmpty(node.Name) && !named.TryAdd(node.Name, element))
        {
            throw new MarkupException($"Two elements are named '{node.Name}'.");
        }

        // A grid's children describe its columns, not child elements, so they are never added to
        // the tree. Names inside a column do not reach the form's name table.
        if (element is LineGrid grid)
        {
            LoadColumns(grid, node, named, bindings, tokens);
            return element;
        }

        foreach (var child in node.Children)
        {
            var built = LoadNode(child, named, element, bindings, tokens);
            if (element is IMarkupChildren multiple)
            {
                // Multi-child composition: placement is the provider's business,
                // not a uniform Add — honor it, and let a wrong child name the
                // form's mistake, not leak InvalidOperation.
                try
                {
                    multiple.AddMarkupChild(built);
                }
                catch (InvalidOperationException e)
                {
                    throw new MarkupException($"{node.Type}: {e.Message}", e);
                }
            }
            else
            {
                element.Children.Add(built);
            }
        }

        return element;
    }

    /// <summary>Whether the authored node set "bounds" — explicit geometry always
    /// wins over measured content sensing.</summary>
    private static bool StatesItsOwnBounds(MarkupNode node)
    {
        // The check ignores case, so "Bounds" also turns off auto-sizing.
        foreach (var (key, _) in node.Properties)
        {
            if (string.Equals(key, "bounds", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Turns on the content-sensed sizing a control type supports.</summary>
    private static void SetAutoSize(UiElement element)
    {
        // Every type listed in the caller's check needs a case here; a type with no case silently
        // stays at a fixed size.
        switch (element)
        {
            case Label label: label.AutoSize = true; break;
            case Button button: button.AutoSize = true; break;
            case TextBox textBox: textBox.AutoSize = true; break;
            case TextArea textArea: textArea.AutoSize = true; break;
            case NumericUpDown spin: spin.AutoSize = true; break;
            case DatePicker picker: picker.AutoSize = true; break;
            case ComboBox combo: combo.AutoSize = true; break;
            case CheckBox check: check.AutoSize = true; break;
            case ToggleSwitch toggle: toggle.AutoSize = true; break;
        }
    }
}
