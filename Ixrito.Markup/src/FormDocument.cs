namespace Ixrito.Markup;

/// <summary>
/// A <c>.form.json</c> document: the element tree, the pattern it is laid out under, the entity it
/// edits, its logic, and — for a component document — its declared inputs, outputs and events.
/// </summary>
public sealed class FormDocument
{
    /// <summary>The entity the form edits, by name; null when it names none.</summary>
    public string? Entity { get; set; }

    /// <summary>The root element.</summary>
    public MarkupNode Root { get; set; } = new();

    /// <summary>The pattern and slot the form is placed in; null for a free form.</summary>
    public FormLayout? Layout { get; set; }

    /// <summary>The form's connectors, event bindings and actions; null when it has none.</summary>
    public FormLogic? Logic { get; set; }

    /// <summary>A component's declared inputs; null for a plain form.</summary>
    public List<ComponentInput>? Inputs { get; set; }

    /// <summary>A component's declared outputs; null for a plain form.</summary>
    public List<ComponentOutput>? Outputs { get; set; }

    /// <summary>A component's declared events; null for a plain form.</summary>
    public List<ComponentEvent>? Events { get; set; }
}

/// <summary>Where a form sits: the pattern it is laid out under and the slot it fills.</summary>
public sealed class FormLayout
{
    /// <summary>The pattern's name (<see cref="PatternLibrary"/>); null or empty for none.</summary>
    public string? Pattern { get; set; }

    /// <summary>The slot region the form's root children fill; null for the pattern's first slot.</summary>
    public string? Slot { get; set; }

    /// <summary>Region name → input name → value, written over the pattern region's own inputs.</summary>
    public Dictionary<string, Dictionary<string, string>> RegionInputs { get; set; } = new(StringComparer.Ordinal);
}
