/*
 * Maps a component name to a builder that turns a row and a section into a UiElement. Register
 * fills the case-sensitive map, Draws tests a name, and Create runs its builder or throws for an
 * unknown name.
 */
namespace Ixrito.Markup;

/// <summary>
/// Builds the element a view names by component, through the builder registered under that name.
/// </summary>
public sealed class BladeComponentFactory : IBladeComponentFactory
{
    private readonly Dictionary<string, Func<object, MainViewSection, UiElement>> _builders =
        new(StringComparer.Ordinal);

    public BladeComponentFactory Register(string component, Func<object, MainViewSection, UiElement> build)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        ArgumentNullException.ThrowIfNull(build);
        // Registering the same name again replaces the earlier builder instead of throwing.
        _builders[component] = build;
        return this;
    }

    /// <summary>
    /// A null name answers false rather than reaching ContainsKey, which would throw on null.
    /// </summary>
    public bool Draws(string? component) => component != null && _builders.ContainsKey(component);

    public UiElement Create(string component, object row, MainViewSection section)
    {
        if (!_builders.TryGetValue(component, out var build))
            throw new InvalidOperationException($"No blade component '{component}' is registered.");
        return build(row, section);
    }
}
